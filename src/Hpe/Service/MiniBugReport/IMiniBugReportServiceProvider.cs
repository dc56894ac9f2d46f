using Jab;

namespace Google.Hpe.Service.MiniBugReport
{
    /// <summary>
    /// Registration of the mini bug report module, made when first asked for (by the feedback module).
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IMiniBugReportModule), typeof(MiniBugReportModule))]
    public interface IMiniBugReportServiceProvider
    {
    }
}
