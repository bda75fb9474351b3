using System.Collections;
using System.Configuration.Install;

namespace CABInstallCustomAction
{
    // Does the Windows Installer's part for the custom action: Install, then Commit, with the
    // parameters given as name=value (targetdir=/some/dir/).
    public static class Program
    {
        public static void Main(string[] args)
        {
            CABFileInstaller installer = new CABFileInstaller();
            installer.Context = new InstallContext(null, args);
            Hashtable state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }
    }
}
