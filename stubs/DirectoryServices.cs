// Stand-in for the Windows directory (the machine's accounts through WinNT, Active Directory through LDAP).
// The accounts are the lines of the file named by ACCOUNTS_FILE: "provider-root user password", e.g. "WinNT://HOST bob secret".
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal string Path;
        internal string UserName;
        internal string Password;
        private string newPassword;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            UserName = username;
            Password = password;
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(Path.Split(',')[0]); }
        }

        private string Root
        {
            get { return Path.Substring(0, Path.LastIndexOf('/')); }
        }

        private string User
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1); }
        }

        // The index of the account's line, with that password unless it is null; -1 when there is none.
        internal static int Find(string root, string user, string password)
        {
            return Array.FindIndex(File.ReadAllLines(Environment.GetEnvironmentVariable("ACCOUNTS_FILE")), line =>
            {
                string[] account = line.Split(' ');
                return account.Length == 3 && account[0] == root && account[1] == user && (password == null || account[2] == password);
            });
        }

        /// <summary>
        /// This stub reads any method name as a password change from args[0] to args[1] and saves
        /// the new password only at CommitChanges. The real class calls the named ADSI method on
        /// the object at once.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (Find(Root, User, (string)args[0]) < 0)
                throw new COMException("The specified network password is not correct.");
            newPassword = (string)args[1];
            return null;
        }

        public void CommitChanges()
        {
            if (newPassword == null)
                return;
            string file = Environment.GetEnvironmentVariable("ACCOUNTS_FILE");
            string[] lines = File.ReadAllLines(file);
            lines[Find(Root, User, null)] = Root + " " + User + " " + newPassword;
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// This is empty in the stub, while the real class releases its underlying ADSI object
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DirectoryEntries
    {
        private string root;

        internal DirectoryEntries(string root)
        {
            this.root = root;
        }

        public DirectoryEntry Find(string name)
        {
            if (DirectoryEntry.Find(root, name, null) < 0)
                throw new COMException("The user name could not be found.");
            return new DirectoryEntry(root + "/" + name);
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        public SearchResult FindOne()
        {
            if (DirectoryEntry.Find(searchRoot.Path, searchRoot.UserName.Substring(searchRoot.UserName.IndexOf('\\') + 1), searchRoot.Password) < 0)
                throw new COMException("The user name or password is incorrect.");
            // Only the sAMAccountName value is read from the filter here, whereas the real
            // searcher evaluates the whole LDAP filter.
            string name = Regex.Match(Filter, @"sAMAccountName=([^)]*)").Groups[1].Value;
            if (DirectoryEntry.Find(searchRoot.Path, name, null) < 0)
                return null;
            return new SearchResult(new DirectoryEntry(searchRoot.Path + "/" + name));
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return entry;
        }
    }
}
