namespace Google.Hpe.Service.KiwiEmulator
{
	partial interface IKiwiEmulatorConfiguration
	{
		/// <summary>
		/// Graphics composition modes.
		/// </summary>
		public enum GraphicsComposition
		{
			/// <summary>No composition mode specified.</summary>
			Unspecified = 0,

			/// <summary>Composition happens on the host side.</summary>
			Host = 1,

			/// <summary>Composition happens on the client side.</summary>
			Client = 2,
		}
	}
}
