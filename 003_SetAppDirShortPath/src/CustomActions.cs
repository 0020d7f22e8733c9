/*
 * Fills placeholder tokens in the installed application's configuration, script and batch files
 * during setup, using values from a pipe-separated CustomActionData string.
 * SetAppDirShortPathHttpd splits that string into up to 17 positional fields. It converts the
 * install folder and the app-data folder to their short path form through the GetShortPathName
 * import, and from the install folder derives three spellings: plain backslashes, doubled
 * backslashes and forward slashes. It then visits a fixed list of files under the install folder;
 * for each one that exists, it reads the whole text, replaces tokens and writes the result back in
 * place. FolderEmpty reads only the first field and sets the FOLDEREMPTY property from the
 * folder's contents or from the user's answer to a dialog.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;

namespace SetAppDirShortPath
{
    /// <summary>
    /// Holds the two installer entry points and the Win32 import they rely on; the methods share no
    /// fields, and each parses CustomActionData on its own.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Win32 import that writes the short (8.3) form of an existing path into the shortPath
        /// buffer and returns a length; CharSet.Auto lets the marshaller choose the character set,
        /// so the strings are passed in the platform's native form.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
          [MarshalAs(UnmanagedType.LPTStr)]
			  string path,
            [MarshalAs(UnmanagedType.LPTStr)]
			  StringBuilder shortPath,
          int shortPathLength);

        /// <summary>
        /// Installer entry point whose only input is the CustomActionData property. It returns
        /// Failure when any step throws and Success otherwise, including when none of the listed
        /// files exist.
        /// </summary>
        [CustomAction]

            public static ActionResult SetAppDirShortPathHttpd(Session session)
            {
                session.Log("Begin SetAppDirShortPath");

                // Every field starts as an empty string, so a field missing from CustomActionData
                // still substitutes cleanly: String.Replace with an empty value simply deletes the
                // token from the file.
                string CustomActionData = "";

                string AppDirUmgebung = "";
                string ServerD = "";
                string DatabaseD = "";
                string UsernameD = "";
                string PasswordD = "";

                string DbusernameD = "";
                string DbpasswordD = "";

                string EmailD = "";

                string TCPPort = "";
                string NodePort = "";

                string StartupFolder = "";

                string REMDbinstall = "";

                string REMBackup = "";

                string APPDataD = "";

                string TempD = "";

                string Version = "";


                // Field 17. When it is empty or absent it falls back to 5432 further down, before
                // any file is touched.
                string Port = "";

            try
                {
                    // The whole input arrives as one string. Because the pipe is the only
                    // separator, no field value can itself contain a pipe without shifting every
                    // later field by one.
                    CustomActionData = session["CustomActionData"];

                    // Split keeps empty entries, so "a||c" yields three words and leaves field 2
                    // empty. This keeps later fields at their intended positions even when one of
                    // them is blank.
                    string[] words = CustomActionData.Split('|');
                    int position = 1;

                    // Words are assigned purely by their 1-based position. There is no name or key
                    // in the data, so the order in which the string is built must match this
                    // switch exactly.
                    foreach (string word in words)
                    {
                        // Field order: install folder, server, database, db user, db password,
                        // user, password, email, TCP port, node port, startup folder,
                        // REMDbinstall, app data, REMBackup, temp, version, port. The db
                        // credentials come before the user credentials, and app data before
                        // REMBackup, unlike the declaration order above; any word past the 17th
                        // matches no case and is dropped.
                        switch (position)
                        {
                            case 1:
                                AppDirUmgebung = word;
                                break;
                            case 2:
                                ServerD = word;
                                break;
                            case 3:
                                DatabaseD = word;
                                break;
                            case 4:
                                DbusernameD = word;
                                break;
                            case 5:
                                DbpasswordD = word;
                                break;
                            case 6:
                                UsernameD = word;
                                break;
                            case 7:
                                PasswordD = word;
                                break;
                            case 8:
                                EmailD = word;
                                break;
                            case 9:
                                TCPPort = word;
                                break;
                            case 10:
                                NodePort = word;
                                break;
                            case 11:
                                StartupFolder = word;
                                break;
                            case 12:
                                REMDbinstall = word;
                                break;
                            case 13:
                                APPDataD = word;
                                break;
                            case 14:
                                REMBackup = word;
                                break;
                            case 15:
                                TempD = word;
                                break;
                            case 16:
                                Version = word;
                                break;
                            case 17:
                                Port = word;
                                break;
                        }
                        position++;
                    }

                    // Empty covers both an explicit blank 17th field and a string with fewer than
                    // 17 fields. The value reaches initdb.bat as [PORT] and parameters.ini as
                    // [DATABASE_PORT].
                    if(Port=="")
                    {
                        Port = "5432";
                    }

                    // Strips every trailing backslash, e.g. C:\Program Files\App\ becomes
                    // C:\Program Files\App. This lets the file paths below append \server\...
                    // without producing a doubled separator.
                    AppDirUmgebung = AppDirUmgebung.TrimEnd(Path.DirectorySeparatorChar);

                    session.Log("Folder: " + AppDirUmgebung);

                    String Umgebung_neu = "";
                    String FileContents = "";

                    Umgebung_neu = AppDirUmgebung;

				    // This converts the install folder to its short form, so the paths written
				    // into the configuration files contain no spaces. The buffer holds 255
				    // characters.
				    StringBuilder ShortPathAppDir = new StringBuilder(255);
				    GetShortPathName(Umgebung_neu, ShortPathAppDir, ShortPathAppDir.Capacity);
				    // From here Umgebung_neu holds the short form, e.g. C:\PROGRA~1\App.
				    // AppDirUmgebung keeps the long form and is still the path used to find, read
				    // and write every file below; only the substituted text uses the short form.
				    Umgebung_neu = ShortPathAppDir.ToString();

				    StringBuilder ShortPathAppData = new StringBuilder(255);
				    // App data is converted in its own buffer and is not trimmed here. initdb.bat
				    // and initdbdir.bat strip its trailing backslash where they use it, while the
				    // other files receive it as converted.
				    GetShortPathName(APPDataD, ShortPathAppData, ShortPathAppData.Capacity);
				    APPDataD = ShortPathAppData.ToString();

                    // Captures the backslash short path before Umgebung_neu is rewritten with
                    // forward slashes. If this line moved below that rewrite, every non-Apache
                    // file would receive forward slashes in [HOME].
                    string Umgebung_alt = Umgebung_neu;

                    string ReplaceUmgebung = Umgebung_neu;
                    // Doubled-backslash form, e.g. C:\\PROGRA~1\\App. It is used only for the two
                    // command paths written into parameters.ini.
                    ReplaceUmgebung = ReplaceUmgebung.Replace(@"\", @"\\");

                    // Forward-slash form, e.g. C:/PROGRA~1/App. It goes only into [HOME] of
                    // httpd.conf, httpd-vhosts.conf and httpd-ssl.conf; every other file gets
                    // Umgebung_alt.
                    Umgebung_neu = Umgebung_neu.Replace(@"\", @"/");


                    // Each block below follows the same pattern. A missing file is skipped
                    // silently. Otherwise the full text is read, tokens are replaced with ordinal,
                    // case-sensitive String.Replace, and the file is overwritten with the result.
                    // Tokens that do not occur in a file change nothing.
                    if (System.IO.File.Exists(AppDirUmgebung+@"\server\apache\conf\httpd.conf"))
                    {
                        session.Log("Open "+ AppDirUmgebung + @"\server\apache\conf\httpd.conf");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung+@"\server\apache\conf\httpd.conf");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_neu);

                        session.Log("Write httpd.conf");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\apache\conf\httpd.conf", FileContents);

                    }

                    // The PHP, Redis and service configuration files replace only [HOME], and use
                    // the backslash short path rather than the forward-slash one.
                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\php\php.ini"))
                    {
                        session.Log("Open "+ AppDirUmgebung + @"\server\php\php.ini");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\php\php.ini");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        session.Log("Write php.ini");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\php\php.ini", FileContents);

                    }

                    // The same substitution as php.ini, applied to the separate CGI ini file; its
                    // log line shortens the name to -cgi.ini.
                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\php\php-cgi.ini"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\php\php-cgi.ini");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\php\php-cgi.ini");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        session.Log("Write -cgi.ini");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\php\php-cgi.ini", FileContents);

                    }

                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\redis\redis.conf"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\redis\redis.conf");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\redis\redis.conf");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        session.Log("Write redis.conf");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\redis\redis.conf", FileContents);

                    }

                    // The service configuration under server\cronjob takes only [HOME], with
                    // backslashes.
                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\cronjob\belritroCronJob.exe.config"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\cronjob\belritroCronJob.exe.config");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\cronjob\belritroCronJob.exe.config");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        session.Log("Write belritroCronJob.exe.config");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\cronjob\belritroCronJob.exe.config", FileContents);

                    }

                    // The service configuration under server\nodeservice takes only [HOME], with
                    // backslashes.
                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\nodeservice\belritroNodeJS.exe.config"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\nodeservice\belritroNodeJS.exe.config");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\nodeservice\belritroNodeJS.exe.config");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        session.Log("Write belritroNodeJS.exe.config");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\nodeservice\belritroNodeJS.exe.config", FileContents);

                    }

                // The middleware service XML takes only [HOME], with backslashes.
                if (System.IO.File.Exists(AppDirUmgebung + @"\server\middleware\service\belritro-middleware-srv.xml"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\middleware\service\belritro-middleware-srv.xml");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\middleware\service\belritro-middleware-srv.xml");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        session.Log("Write belritro-middleware-srv.xml");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\middleware\service\belritro-middleware-srv.xml", FileContents);

                    }

                    // Besides the forward-slash [HOME], this file receives the ports from fields 9
                    // and 10. An empty field removes its token and leaves nothing in its place.
                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\apache\conf\extra\httpd-vhosts.conf"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\apache\conf\extra\httpd-vhosts.conf");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\apache\conf\extra\httpd-vhosts.conf");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_neu);
                        FileContents = FileContents.Replace("[TCPPort]", TCPPort);
                        FileContents = FileContents.Replace("[NodePort]", NodePort);

                        session.Log("Write httpd-vhosts.conf");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\apache\conf\extra\httpd-vhosts.conf", FileContents);
                    }

                // Only the TCP port is substituted here; a [NodePort] token in this file would
                // stay as it is.
                if (System.IO.File.Exists(AppDirUmgebung + @"\server\apache\conf\extra\httpd-ssl.conf"))
                {
                    session.Log("Open " + AppDirUmgebung + @"\server\apache\conf\extra\httpd-ssl.conf");
                    FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\apache\conf\extra\httpd-ssl.conf");
                    FileContents = FileContents.Replace("[HOME]", Umgebung_neu);
                    FileContents = FileContents.Replace("[TCPPort]", TCPPort);

                    session.Log("Write httpd-ssl.conf");

                    System.IO.File.WriteAllText(AppDirUmgebung + @"\server\apache\conf\extra\httpd-ssl.conf", FileContents);
                }

                    //Write Backup File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\backup_belritro.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\backup_belritro.bat");
                        // The backup, middleware-install and both service-install batch files
                        // share this token set. [USERNAME] never matches inside [DBUSERNAME],
                        // because the opening bracket sits directly before USERNAME only in the
                        // first; the same holds for [PASSWORD] and [DBPASSWORD].
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\backup_belritro.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                        FileContents = FileContents.Replace("[SERVER]", ServerD);
                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);

                        FileContents = FileContents.Replace("[USERNAME]", UsernameD);
                        FileContents = FileContents.Replace("[PASSWORD]", PasswordD);

                        FileContents = FileContents.Replace("[DBUSERNAME]", DbusernameD);
                        FileContents = FileContents.Replace("[DBPASSWORD]", DbpasswordD);

                        FileContents = FileContents.Replace("[EMAIL]", EmailD);

                        FileContents = FileContents.Replace("[StartupFolder]", StartupFolder);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);
                        FileContents = FileContents.Replace("[REMBACKUP]", REMBackup);

                        FileContents = FileContents.Replace("[APPDATA]", APPDataD);
                        FileContents = FileContents.Replace("[TEMP]", TempD);

                        // Unlike the bracketed tokens, this replaces every lowercase occurrence of
                        // the plain word version, including inside longer words such as versions,
                        // with field 16. Version or VERSION written with capitals stay unchanged.
                        FileContents = FileContents.Replace("version", Version);



                        session.Log("Write backup_belritro.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\backup_belritro.bat", FileContents);
                    }

                    //Write server\install_middleware.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\server\install_middleware.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\server\install_middleware.bat");
                        // The same full token set as the backup batch file, applied to
                        // server\install_middleware.bat.
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\server\install_middleware.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                        FileContents = FileContents.Replace("[SERVER]", ServerD);
                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);

                        FileContents = FileContents.Replace("[USERNAME]", UsernameD);
                        FileContents = FileContents.Replace("[PASSWORD]", PasswordD);

                        FileContents = FileContents.Replace("[DBUSERNAME]", DbusernameD);
                        FileContents = FileContents.Replace("[DBPASSWORD]", DbpasswordD);

                        FileContents = FileContents.Replace("[EMAIL]", EmailD);

                        FileContents = FileContents.Replace("[StartupFolder]", StartupFolder);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);
                        FileContents = FileContents.Replace("[REMBACKUP]", REMBackup);

                        FileContents = FileContents.Replace("[APPDATA]", APPDataD);
                        FileContents = FileContents.Replace("[TEMP]", TempD);

                        FileContents = FileContents.Replace("version", Version);



                        session.Log("Write install_middleware.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\server\install_middleware.bat", FileContents);
                    }

                    //Write installservices.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\installservices_s1.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\installservices_s1.bat");
                        // Both service-install batch files get the full token set. Their log lines
                        // both name installservices.bat, so the log does not tell s1 and s2 apart.
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\installservices_s1.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                        FileContents = FileContents.Replace("[SERVER]", ServerD);
                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);

                        FileContents = FileContents.Replace("[USERNAME]", UsernameD);
                        FileContents = FileContents.Replace("[PASSWORD]", PasswordD);

                        FileContents = FileContents.Replace("[DBUSERNAME]", DbusernameD);
                        FileContents = FileContents.Replace("[DBPASSWORD]", DbpasswordD);

                        FileContents = FileContents.Replace("[EMAIL]", EmailD);

                        FileContents = FileContents.Replace("[StartupFolder]", StartupFolder);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);
                        FileContents = FileContents.Replace("[REMBACKUP]", REMBackup);

                        FileContents = FileContents.Replace("[APPDATA]", APPDataD);
                        FileContents = FileContents.Replace("[TEMP]", TempD);

                        FileContents = FileContents.Replace("version", Version);



                        session.Log("Write installservices.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\installservices_s1.bat", FileContents);
                    }

                    //Write installservices.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\installservices_s2.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\installservices_s2.bat");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\installservices_s2.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                        FileContents = FileContents.Replace("[SERVER]", ServerD);
                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);

                        FileContents = FileContents.Replace("[USERNAME]", UsernameD);
                        FileContents = FileContents.Replace("[PASSWORD]", PasswordD);

                        FileContents = FileContents.Replace("[DBUSERNAME]", DbusernameD);
                        FileContents = FileContents.Replace("[DBPASSWORD]", DbpasswordD);

                        FileContents = FileContents.Replace("[EMAIL]", EmailD);

                        FileContents = FileContents.Replace("[StartupFolder]", StartupFolder);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);
                        FileContents = FileContents.Replace("[REMBACKUP]", REMBackup);

                        FileContents = FileContents.Replace("[APPDATA]", APPDataD);
                        FileContents = FileContents.Replace("[TEMP]", TempD);

                        FileContents = FileContents.Replace("version", Version);



                        session.Log("Write installservices.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\installservices_s2.bat", FileContents);
                    }

                    //Write createlinks.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\createlinks.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\createlinks.bat");
                        // Only a subset is replaced here: [HOME], [StartupFolder], [REMDBINSTALL]
                        // and the lowercase version text.
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\createlinks.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                        
                        FileContents = FileContents.Replace("[StartupFolder]", StartupFolder);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);
                        
                        FileContents = FileContents.Replace("version", Version);



                        session.Log("Write createlinks.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\createlinks.bat", FileContents);
                    }

                    //Write initdb.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\initdb.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\initdb.bat");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\initdb.bat");
                        // initdb.bat uses the db credentials, not the user ones, plus the port and
                        // the trimmed app-data path.
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);

                        FileContents = FileContents.Replace("[DBUSERNAME]", DbusernameD);
                        FileContents = FileContents.Replace("[DBPASSWORD]", DbpasswordD);

                        // The Port field, which is 5432 whenever field 17 was empty or absent.
                        FileContents = FileContents.Replace("[PORT]", Port);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);

                        // TrimEnd drops any trailing backslash of the short app-data path, e.g.
                        // C:\DATA\App\ becomes C:\DATA\App, so the token is replaced without a
                        // final separator.
                        FileContents = FileContents.Replace("[APPDATA]", APPDataD.TrimEnd('\\'));


                        session.Log("Write initdb.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\initdb.bat", FileContents);
                    }


                    //Write initdbdir.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\initdbdir.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\initdbdir.bat");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\initdbdir.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);

                        // The same trimmed app-data path as in initdb.bat, together with [HOME]
                        // and [REMDBINSTALL].
                        FileContents = FileContents.Replace("[APPDATA]", APPDataD.TrimEnd('\\'));


                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);

                        session.Log("Write initdbdir.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\initdbdir.bat", FileContents);
                    }

                    //Write update.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\shared\update.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\shared\update.bat");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\shared\update.bat");
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                        FileContents = FileContents.Replace("[SERVER]", ServerD);
                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);

                        FileContents = FileContents.Replace("[USERNAME]", UsernameD);
                        FileContents = FileContents.Replace("[PASSWORD]", PasswordD);

                        FileContents = FileContents.Replace("[DBUSERNAME]", DbusernameD);
                        FileContents = FileContents.Replace("[DBPASSWORD]", DbpasswordD);

                        FileContents = FileContents.Replace("[EMAIL]", EmailD);

                        FileContents = FileContents.Replace("[StartupFolder]", StartupFolder);

                        FileContents = FileContents.Replace("[REMDBINSTALL]", REMDbinstall);

                        FileContents = FileContents.Replace("[APPDATA]", APPDataD);

                        session.Log("Write update.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\shared\update.bat", FileContents);
                    }

                    //Write uninstallservices.bat File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\uninstallservices.bat"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\uninstallservices.bat");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\uninstallservices.bat");
                        // Only [HOME] is replaced. The end message below is logged only when this
                        // file exists, and it is logged again after config.yml and app.js.
                        FileContents = FileContents.Replace("[HOME]", Umgebung_alt);
                       
                        session.Log("Write uninstallservices.bat");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\uninstallservices.bat", FileContents);



                        session.Log("End SetAppDirShortPath " + Umgebung_neu);
                    }

                    //Write parameters.ini File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\releases\"+ Version + @"\app\config\parameters.ini"))
                    {
                        // The release folder is chosen by field 16, e.g. Version 2.1 gives
                        // <install>\releases\2.1\app\config\parameters.ini. If Version does not
                        // match an existing folder, this file, config.yml, websocket.yml and
                        // app.js are all skipped.
                        session.Log("Open " + AppDirUmgebung + @"\releases\"+ Version + @"\app\config\parameters.ini");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\releases\"+ Version + @"\app\config\parameters.ini");

                        // Host, websocket address, process count, waiting time and cron interval
                        // are fixed literals here, not taken from CustomActionData. The websocket
                        // value includes its own single quotes.
                        FileContents = FileContents.Replace("[HOST]", "127.0.0.1");
                        // [DATABASE] cannot match inside [DATABASE_USER] or the other
                        // [DATABASE_...] tokens, because its closing bracket differs from their
                        // underscore, so replacing it first leaves them intact.
                        FileContents = FileContents.Replace("[DATABASE]", DatabaseD);
                        FileContents = FileContents.Replace("[DATABASE_USER]", DbusernameD);
                        FileContents = FileContents.Replace("[DATABASE_PASSWORD]", DbpasswordD);

                        FileContents = FileContents.Replace("[DATABASE_PORT]", Port);
                        FileContents = FileContents.Replace("[WEBSOCKET]", @"'http://localhost:3000'");
                        FileContents = FileContents.Replace("[MAXPROCESS]", "2");

                        FileContents = FileContents.Replace("[MAXWAITINGTIME]", "1.0");
                        FileContents = FileContents.Replace("[CRONJOB]", "3600");

                    // Verbatim strings, so each \\ is two real backslashes. With ReplaceUmgebung
                    // C:\\PROGRA~1\\App the token becomes C:\\PROGRA~1\\App\\server\\php\\php,
                    // escaped throughout. The console path points under releases\current, not the
                    // versioned folder being edited.
                    FileContents = FileContents.Replace("[DHOMEPHP]", ReplaceUmgebung+@"\\server\\php\\php");
                    FileContents = FileContents.Replace("[DHOMECONSOLE]", ReplaceUmgebung + @"\\releases\\current\\bin\\console");

                        session.Log("Write parameters.ini");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\releases\"+ Version + @"\app\config\parameters.ini", FileContents);

                    }

                    //Write config.yml File

                if (System.IO.File.Exists(AppDirUmgebung + @"\releases\" + Version + @"\app\config\config.yml"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\releases\" + Version + @"\app\config\config.yml");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\releases\" + Version + @"\app\config\config.yml");

                        // Replaces every occurrence of the token with two backslash characters.
                        FileContents = FileContents.Replace("%directory_separator%", @"\\");

                        session.Log("Write config.yml");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\releases\" + Version + @"\app\config\config.yml", FileContents);

                        session.Log("End SetAppDirShortPath " + Umgebung_neu);
                    }

                    //Write websocket.yml File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\releases\" + Version + @"\app\config\websocket.yml"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\releases\" + Version + @"\app\config\websocket.yml");

                        // The existing text is never read for substitution. The whole file is
                        // replaced by two YAML keys set to ~, which YAML reads as null; the
                        // existence check only decides whether this happens.
                        FileContents = @"keyFile: ~" + Environment.NewLine + @"certFile: ~";

                        session.Log("Write websocket.yml");

                        System.IO.File.WriteAllText(AppDirUmgebung + @"\releases\" + Version + @"\app\config\websocket.yml", FileContents);

                    }


                    //Write websocket-server/dist/app.js File

                    if (System.IO.File.Exists(AppDirUmgebung + @"\releases\" + Version + @"\websocket-server\dist\app.js"))
                    {
                        session.Log("Open " + AppDirUmgebung + @"\releases\" + Version + @"\websocket-server\dist\app.js");
                        FileContents = System.IO.File.ReadAllText(AppDirUmgebung + @"\releases\" + Version + @"\websocket-server\dist\app.js");

                        // Only [NodePort], from field 10, is replaced in the built JavaScript, so
                        // the websocket server uses the same node port as httpd-vhosts.conf.
                        FileContents = FileContents.Replace("[NodePort]", NodePort);

                        session.Log("Write websocket-server app.js");
                        System.IO.File.WriteAllText(AppDirUmgebung + @"\releases\" + Version + @"\websocket-server\dist\app.js", FileContents);

                        session.Log("End SetAppDirShortPath " + Umgebung_neu);
                    }




                }
                catch (Exception ex)
                {
                    // Any exception from parsing, path conversion or file I/O is shown in a
                    // message box and fails the action. Files rewritten before the exception keep
                    // their new content, and the files after it are left as they were.
                    MessageBox.Show(ex.Message);
                    return ActionResult.Failure;
                }

                return ActionResult.Success;
            }


            /// <summary>
            /// Sets FOLDEREMPTY from the folder in field 1 of CustomActionData: YES when it has no
            /// entries at all, otherwise the result of a Yes/No prompt. It always returns Success.
            /// </summary>
            [CustomAction]
            public static ActionResult FolderEmpty(Session session)
            {
                session.Log("Begin CheckPort");

                string AppDirUmgebung = "";
                string CustomActionData = "";

                try
                {
                CustomActionData = session["CustomActionData"];

                string[] words = CustomActionData.Split('|');
                // Only field 1 is used; the loop still walks every word, but all other positions
                // match no case.
                int position = 1;
                foreach (string word in words)
                {
                    switch (position)
                    {
                        case 1:
                            AppDirUmgebung = word;
                            break;

                    }
                    position++;
                }

                // GetFileSystemEntries counts both files and subfolders at the top level only. It
                // throws when the folder does not exist or the path is empty, and the catch below
                // absorbs that.
                if (System.IO.Directory.GetFileSystemEntries(AppDirUmgebung).Length == 0)
                {
                    session["FOLDEREMPTY"] = "YES";
                    return ActionResult.Success;
                }
                else
                {
                    // The prompt asks whether the existing database should be used. Yes sets
                    // FOLDEREMPTY to NO and No sets it to YES, so the property is the inverse of
                    // the button chosen. Closing the box any other way leaves the property
                    // unchanged.
                    DialogResult result = MessageBox.Show("Soll die vorhandene Datenbank verwendet werden?", "Datenbank vorhanden!", MessageBoxButtons.YesNo);
                    if (result == DialogResult.Yes)
                    {
                        session["FOLDEREMPTY"] = "NO";
                    }
                    else if (result == DialogResult.No)
                    {
                        session["FOLDEREMPTY"] = "YES";
                    }

                    return ActionResult.Success;

                }
                    
                }
            catch (Exception)
                {

                }

                // Reached only after an exception. The exception is swallowed, FOLDEREMPTY keeps
                // whatever value it had, and the action still reports Success.
                return ActionResult.Success;
            }



        }
    }
