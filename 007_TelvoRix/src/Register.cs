using Microsoft.Win32;

namespace Uninstall
{
    public enum RegDomain
    {
        CurrentUser,
        LocalMachine,
    }

    /// <summary>
    /// Reads and writes the values of one registry key, SubKey under Domain.
    /// </summary>
    public class Register
    {
        public string SubKey { get; set; }

        public RegDomain Domain { get; set; }

        /// <summary>
        /// The value, or null when the key or the value is missing.
        /// </summary>
        public object ReadRegeditKey(string name)
        {
            using (var key = Root().OpenSubKey(KeyPath()))
                return key?.GetValue(name);
        }

        public void WriteRegeditKey(string name, object value)
        {
            using (var key = Root().CreateSubKey(KeyPath()))
                key.SetValue(name, value);
        }

        /// <summary>
        /// Deletes the key with its values and subkeys; a missing key is not an error.
        /// </summary>
        public void DeleteSubKeyTree()
        {
            Root().DeleteSubKeyTree(KeyPath(), false);
        }

        private string KeyPath()
        {
            return SubKey.TrimEnd('\\');
        }

        private RegistryKey Root()
        {
            return Domain == RegDomain.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
        }
    }
}
