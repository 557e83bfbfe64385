/*
 * Declares the operations a signing back end supplies: key pair creation, public key reading,
 * verification and re-signing.
 */
namespace C1.Silverlight.XapOptimizer.Signing
{
    interface ISigningStrategy
    {
        bool CreateStrongNameKeyPair(string snkOutputPath);
        byte[] GetPublicKey(string snkInputPath);
        bool VerifyAssembly(string assemblyPath);
        void ResignAssembly(string assemblyPath, string snkInputPath);
    }
}
