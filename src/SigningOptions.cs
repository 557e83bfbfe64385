/*
 * Carries the sn.exe path that SigningManager passes to its tool strategy.
 */
namespace C1.Silverlight.XapOptimizer.Signing
{
    public class SigningOptions
    {
        public string SnToolPath { get; set; }

        public SigningOptions()
        {
        }
    }
}
