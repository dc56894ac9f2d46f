namespace Google.Hpe.Service.KiwiEmulator
{
	/// <summary>
	/// A configuration owns what it made for one launch (the shared memory of the process
	/// invariants), released when the launch ends.
	/// </summary>
	partial interface IKiwiEmulatorConfiguration : System.IDisposable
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
