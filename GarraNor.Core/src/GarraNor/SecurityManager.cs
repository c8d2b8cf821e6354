using System.IO;

namespace GarraNor
{
    /// <summary>
    /// Keeps each account's sign-in token in one file of its folder, named after the provider and
    /// the account.
    /// </summary>
    public class SecurityManager
    {
        private readonly string folderPath;

        public SecurityManager(string folderPath)
        {
            this.folderPath = folderPath;
        }

        public void UpdateAccount(string account, string password, StorageProvider provider, byte[] token)
        {
            Directory.CreateDirectory(folderPath);
            File.WriteAllBytes(Path.Combine(folderPath, provider.Name + "-" + account + ".token"), token);
        }
    }
}
