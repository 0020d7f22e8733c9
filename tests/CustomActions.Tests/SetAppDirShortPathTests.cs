/*
 * Checks SetAppDirShortPathHttpd and FolderEmpty on files in temp folders. InstalledFile writes a
 * template with bracketed placeholders, the action rewrites it in place from a long pipe-separated
 * CustomActionData, and InstalledFile then reads the result back. AnsweringDialogs answers each
 * dialog and counts it, which shows whether the action hit an error or asked a question.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using SetAppDirShortPath;
using Xunit;
using static CustomActionsTests.Support;

namespace CustomActionsTests
{
    public class SetAppDirShortPathTests
    {
        static string Windows(string path)
        {
            // Paths are handed in with backslashes, as a Windows installer would pass them.
            return path.Replace('/', '\\');
        }

        static string InstalledFile(string install, string file, string text = null)
        {
            // With text, the folders are created and the file is written first; in both cases the
            // call returns the file's current content.
            string path = Path.Combine(install, file);
            if (text != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            return File.ReadAllText(path);
        }

        [Fact]
        public void FillsThePlaceholdersOfTheInstalledFiles()
        {
            string install = TempFolder();
            string appData = TempFolder();
            InstalledFile(install, "server/apache/conf/httpd.conf", "ServerRoot \"[HOME]/server/apache\"");
            InstalledFile(install, "server/apache/conf/extra/httpd-vhosts.conf", "DocumentRoot \"[HOME]/web\" [TCPPort] [NodePort]");
            InstalledFile(install, "initdb.bat", "[HOME]\\pgsql\\initdb -D [APPDATA] -U [DBUSERNAME] -p [PORT] [DATABASE]");
            InstalledFile(install, "releases/2.1/app/config/parameters.ini", "[DATABASE_PORT] [DHOMEPHP] [DHOMECONSOLE]");
            InstalledFile(install, "releases/2.1/app/config/websocket.yml", "keyFile: server.key");
            string home = Windows(install);
            // The assertions below tie the fields by position: home fills [HOME], app fills
            // [DATABASE], dbuser fills [DBUSERNAME], 8443 fills [TCPPort], 3000 fills [NodePort],
            // the app-data path fills [APPDATA], and 2.1 names the release folder whose config
            // gets rewritten.
            Session session = SessionWith(string.Join("|", home, "server", "app", "dbuser", "dbpass", "admin", "geheim", "admin@example.org",
                "8443", "3000", "start", "REM", Windows(appData) + "\\", "REM", "temp", "2.1", ""));

            ActionResult result = ActionResult.Failure;
            Assert.Equal(0, AnsweringDialogs(DialogResult.OK, () => result = CustomActions.SetAppDirShortPathHttpd(session)));

            Assert.Equal(ActionResult.Success, result);
            // In the Apache files [HOME] comes out with forward slashes, although it was passed
            // with backslashes.
            Assert.Equal("ServerRoot \"" + install + "/server/apache\"", InstalledFile(install, "server/apache/conf/httpd.conf"));
            Assert.Equal("DocumentRoot \"" + install + "/web\" 8443 3000", InstalledFile(install, "server/apache/conf/extra/httpd-vhosts.conf"));
            // In initdb.bat [HOME] keeps its backslashes, [APPDATA] loses the trailing backslash
            // it was given, and [PORT] becomes 5432, a value that is not in CustomActionData.
            Assert.Equal(home + "\\pgsql\\initdb -D " + Windows(appData) + " -U dbuser -p 5432 app", InstalledFile(install, "initdb.bat"));
            string doubled = home.Replace("\\", "\\\\");
            // parameters.ini gets every backslash doubled, so C:\app becomes C:\\app, and its
            // console path uses releases\current instead of the 2.1 folder.
            Assert.Equal("5432 " + doubled + "\\\\server\\\\php\\\\php " + doubled + "\\\\releases\\\\current\\\\bin\\\\console",
                InstalledFile(install, "releases/2.1/app/config/parameters.ini"));
            // The keyFile line gives way to two lines, keyFile: ~ and certFile: ~.
            Assert.Equal("keyFile: ~" + Environment.NewLine + "certFile: ~", InstalledFile(install, "releases/2.1/app/config/websocket.yml"));

            // A file that another program holds open: a dialog, and the action fails.
            using (File.Open(Path.Combine(install, "initdb.bat"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(1, AnsweringDialogs(DialogResult.OK, () => result = CustomActions.SetAppDirShortPathHttpd(session)));
            }
            Assert.Equal(ActionResult.Failure, result);
        }

        static string FolderEmpty(string folder, DialogResult answer, int dialogs)
        {
            Session session = SessionWith(folder);
            // The dialog count must match, and FOLDEREMPTY is returned for comparison.
            Assert.Equal(dialogs, AnsweringDialogs(answer, () => CustomActions.FolderEmpty(session)));
            return session["FOLDEREMPTY"];
        }

        [Fact]
        public void FolderEmptyAsksWhetherToUseTheExistingDatabase()
        {
            string folder = TempFolder();
            // An empty folder gives YES without a question.
            Assert.Equal("YES", FolderEmpty(folder, DialogResult.Yes, 0));

            File.WriteAllText(Path.Combine(folder, "PG_VERSION"), "15");
            // With PG_VERSION present one question opens; the answer Yes gives NO and the answer
            // No gives YES.
            Assert.Equal("NO", FolderEmpty(folder, DialogResult.Yes, 1));
            Assert.Equal("YES", FolderEmpty(folder, DialogResult.No, 1));

            // A folder that does not exist sets nothing and asks nothing.
            Assert.Equal("", FolderEmpty(folder + "_fehlt", DialogResult.Yes, 0));
        }
    }
}
