/*
 * Windows Installer custom actions that check a PostgreSQL server and read its connection settings
 * from INI files. They load report files and a licence hash into tables and pick a free TCP port.
 * Each action reads its inputs by position from the pipe-separated CustomActionData property, or
 * from the [parameters] section of an INI file, and writes results into session properties such as
 * DBCONNECT, APPDATADIR, TCPPORT and PORTFREE. The database helpers take a base connection string
 * without a Database part, append one, and report by appending to two ref strings, message text
 * and error text, instead of throwing. DBInit and GetServerEnvironment call them in sequence, each
 * step running only if the one before returned true.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.Windows.Forms;
using System.Data;
using Npgsql;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using IniParser;
using IniParser.Model;


namespace DBConnect
{
    /// <summary>
    /// Result of CheckVersion. At most one of Greater, Smaller and Equal is set, because both
    /// Version objects are built before any flag is touched. None marks that no usable installed
    /// version was read. If the connection itself fails, all four stay false, and DBInit then keeps
    /// its status at NO_CONNECTION.
    /// </summary>
    public class VersionCheck
    {
        public bool Greater;
        public bool Smaller;
        public bool Equal;
        public bool None;
    }

    public class CustomActions
    {
        #region Funktionen Datenbank

        /// <summary>
        /// Tests reachability and credentials by opening a connection to the given database,
        /// returning true only if Open succeeds. Callers pass "postgres" so that the test does not
        /// depend on the application database existing.
        /// </summary>
        public static bool ServerExists(string sConnection, string sDatabase, ref string sMessage, ref string sError)
        {
            bool ret = false;
            try
            {
                // sConnection is passed by value, so the caller's base string is unchanged and can
                // be reused for the next helper with another database.
                sConnection = sConnection + ";Database=" + sDatabase;
                var conn = new NpgsqlConnection(sConnection);
                conn.Open();
                sMessage = sMessage + "Verbindung zum Server erfolgreich hergestellt." + Environment.NewLine;
                ret = true;
            }
            catch (Exception ex)
            {
                sError = sError + ex.Message + Environment.NewLine;
                sMessage = sMessage + "Verbindung zum Server nicht hergestellt." + Environment.NewLine;
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Connects to the postgres database rather than to sDatabase, because connecting to a
        /// missing database would fail. The name is then looked up in pg_database. True only when a
        /// row is found. A failed connection also returns false, and DBInit treats every false as
        /// CREATE_DB.
        /// </summary>
        public static bool DatabaseExists(string sConnection, string sDatabase, ref string sMessage, ref string sError)
        {
            bool ret = false;
            try
            {
                sConnection = sConnection + ";Database=" + "postgres";
                var conn = new NpgsqlConnection(sConnection);
                conn.Open();

                try
                {
                    // The name is sent as a parameter, so a database name with quotes or mixed
                    // case is compared exactly as given. ExecuteScalar returns null when no row
                    // matches.
                    string stm = "SELECT 1 FROM pg_database WHERE datname=@name";
                    using (var cmd = new NpgsqlCommand(stm, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", sDatabase);
                        if (cmd.ExecuteScalar() != null)
                        {
                            sMessage = sMessage + "Datenbank: vorhanden" + Environment.NewLine;
                            ret = true;
                        }
                        else
                        {
                            sMessage = sMessage + "Datenbank: nicht vorhanden" + Environment.NewLine;
                        }
                    }
                }
                catch (Exception ex)
                {
                    sError = sError + ex.Message + Environment.NewLine;
                    sMessage = sMessage + "Datenbank: Fehler bei der Prüfung" + Environment.NewLine;
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                sMessage = sMessage + "Datenbank: nicht vorhanden" + Environment.NewLine;
                sError = sError + ex.Message + Environment.NewLine;
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Compares the installed schema version from the option table with sNewVersion using
        /// System.Version, so "1.10" counts as newer than "1.9". Any failure after the connection
        /// opens sets None, including no option table, a malformed version string or a bad
        /// sNewVersion, and so does a missing version.schema row. DBInit treats None as CREATE_DB.
        /// </summary>
        public static VersionCheck CheckVersion(string sConnection, string sDatabase, string sNewVersion, ref string sMessage, ref string sError)
        {
            // All flags start false and remain so when the outer connection attempt fails.
            VersionCheck vCheck = new VersionCheck();
            vCheck.None = false;
            vCheck.Greater = false;
            vCheck.Smaller = false;
            vCheck.Equal = false;

            string sCurrentVersion = "";
            try
            {
                sConnection = sConnection + ";Database=" + sDatabase;
                var conn = new NpgsqlConnection(sConnection);
                conn.Open();

                try
                {
                    // Reads the option table of the application database. The value must parse as
                    // System.Version, for example "2.3.1".
                    string stm = "select value from option where name = 'version.schema' limit 1";
                    using (var cmd = new NpgsqlCommand(stm, conn))
                    {
                        NpgsqlDataReader reader = cmd.ExecuteReader();
                        // The query has "limit 1", so the loop runs at most once. If there is no
                        // version.schema row, only None is set after it.
                        while (reader.Read())
                        {
                            sCurrentVersion = reader.GetString(0);
                            sMessage = sMessage + "Installierte Version: " + sCurrentVersion + Environment.NewLine;

                            Version v1 = new Version(sCurrentVersion);
                            Version v2 = new Version(sNewVersion);
                            // Worked example: installed "1.9" and new "1.10" give compare < 0, so
                            // Smaller is set and DBInit chooses MIGRATE_DB. Installed "2.0"
                            // against new "2.0" gives 0, so Equal is set.
                            var compare = v1.CompareTo(v2);
                            if (compare > 0)
                            {
                                sMessage = sMessage + "Vergleich: Vorhandene Version ist aktueller" + Environment.NewLine;
                                vCheck.Greater = true;
                            }
                            else if (compare < 0)
                            {
                                sMessage = sMessage + "Vergleich: Vorhandene Version ist älter" + Environment.NewLine;
                                vCheck.Smaller = true;
                            }
                            else
                            {
                                sMessage = sMessage + "Vergleich: Vorhandene Version ist gleich" + Environment.NewLine;
                                vCheck.Equal = true;
                            }
                        }
                        vCheck.None = sCurrentVersion == "";
                    }
                }
                catch (Exception)
                {
                    sMessage = sMessage + "Installierte Version: nicht vorhanden" + Environment.NewLine;
                    vCheck.None = true;
                }
            }
            catch (Exception ex)
            {
                sError = sError + ex.Message + Environment.NewLine;
                sMessage = sMessage + "Datenbank: Fehler bei der Prüfung" + Environment.NewLine;
            }
            return vCheck;
        }

        /// <summary>
        /// Runs sSql against sDatabase and returns the first column as text. It returns "" when
        /// there are no rows, and also when the connection or query fails, in which case the error
        /// is appended to sError. The column is read with GetString, so it has to be a text value.
        /// </summary>
        public static string SelectFirstAsString(string sConnection, string sDatabase, string sSql, ref string sError)
        {
            string ret = "";
            try
            {
                sConnection = sConnection + ";Database=" + sDatabase;
                var conn = new NpgsqlConnection(sConnection);
                conn.Open();

                try
                {
                    using (var cmd = new NpgsqlCommand(sSql, conn))
                    {
                        NpgsqlDataReader reader = cmd.ExecuteReader();
                        // Every row overwrites ret, so with several rows the last one wins. The
                        // data_directory query used by GetServerEnvironment yields a single row.
                        while (reader.Read())
                        {
                            ret = reader.GetString(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    sError = sError + ex.Message + Environment.NewLine;
                }

            }
            catch (Exception ex)
            {
                sError = sError + ex.Message + Environment.NewLine;
            }
            return ret;
        }


        #endregion

        #region Funktionen Lizenz

        /// <summary>
        /// Expects seven fields: host|database|user|password|port|directory|check. Opens one
        /// connection and inserts each file found under the directory, including subfolders, as a
        /// row of report holding the file name and full text. There is no transaction, so rows
        /// inserted before an exception remain. The files after it are skipped.
        /// </summary>
        [CustomAction]
        public static ActionResult InsertReports(Session session)
        {
            session.Log("Begin InsertReports");

            string sCustomActionData = "";
            string sHost = "";
            string sDatabase = "";
            string sUsername = "";
            string sPassword = "";
            string sPort = "";
            string sReportsDir = "";

            string sShowResult = "";
            string sMessageInternal = "";

            try
            {
                sCustomActionData = session["CustomActionData"];
                // Fields are matched by position only. Extra fields fall outside the switch cases
                // and missing ones stay "", so no field value may contain '|'.
                string[] aParams = sCustomActionData.Split('|');
                int z = 1;
                foreach (string aParam in aParams)
                {
                    switch (z)
                    {
                        case 1: // Host
                            sHost = aParam;
                            break;
                        case 2: // Database
                            sDatabase = aParam;
                            break;
                        case 3: // Username
                            sUsername = aParam;
                            break;
                        case 4: // Password
                            sPassword = aParam;
                            break;
                        case 5: // Port
                            sPort = aParam;
                            break;
                        case 6: // Directory
                            sReportsDir = aParam;
                            break;
                        case 7: // Check
                            sShowResult = aParam;
                            break;
                    }
                    z++;
                }

                // SQL Datenbankverbindung
                string sConnection = "Host=" + sHost + ";Username=" + sUsername + ";Password=" + sPassword + ";Port=" + sPort + ";Database=" + sDatabase;
                sMessageInternal = "Verbindung: " + sConnection + Environment.NewLine;
                var conn = new NpgsqlConnection(sConnection);
                conn.Open();
                var cmd = new NpgsqlCommand();
                cmd.Connection = conn;
                sMessageInternal = sMessageInternal + "Verbindung hergestellt" + Environment.NewLine;

                // Dateien einlesen
                string[] filePaths = Directory.GetFiles(sReportsDir, "*.*", SearchOption.AllDirectories);
                foreach (var aFile in filePaths)
                {
                    sMessageInternal = "Datei vorhanden? " + aFile + Environment.NewLine;
                    if (File.Exists(aFile))
                    {
                        sMessageInternal = sMessageInternal + "Lese Datei: " + aFile + Environment.NewLine;
                        // The whole file is read as one string, so binary files would be stored as
                        // decoded text.
                        string buffer = File.ReadAllText(aFile);

                        cmd.CommandText = "INSERT INTO report(name, content) values (@name, @content)";
                        // The same command object is reused for every file, so the previous file's
                        // parameters must be removed before adding new ones with the same names.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", Path.GetFileName(aFile));
                        cmd.Parameters.AddWithValue("@content", buffer);
                        // ExecuteScalar runs the INSERT; its result is not used.
                        cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                sMessageInternal = sMessageInternal + "Fehler 3:" + ex.ToString() + Environment.NewLine;
            }

            // The collected text is shown only when the seventh field is exactly "Check". The
            // action reports Success either way.
            if (sShowResult == "Check")
            {
                MessageBox.Show(sMessageInternal);
            }
            return ActionResult.Success;
        }


        /// <summary>
        /// Expects three fields: INI file path|hash file path|check. Connection data comes from the
        /// INI [parameters] section, and the hash is the full text of the hash file. The hash is
        /// inserted into license_hash only if that exact value is not already present, so running
        /// the action again adds no duplicate.
        /// </summary>
        [CustomAction]
        public static ActionResult InsertLicence(Session session)
        {
            session.Log("Begin InsertLicence");

            string sCustomActionData = "";
            string sHost = "";
            string sDatabase = "";
            string sUsername = "";
            string sPassword = "";
            string sPort = "";
            string sLicenceHash = "";
            string sLicenceFile = "";

            string sShowResult = "";
            string sMessageInternal = "";

            string sHash = "";

            try
            {
                sCustomActionData = session["CustomActionData"];
                string[] aParams = sCustomActionData.Split('|');
                int z = 1;
                foreach (string aParam in aParams)
                {
                    switch (z)
                    {
                        case 1: // Datei ini
                            sLicenceFile = aParam;
                            break;
                        case 2: // Datei Hash
                            sLicenceHash = aParam;
                            break;
                        case 3: // Check
                            sShowResult = aParam;
                            break;
                    }
                    z++;
                }

                // Datei einlesen
                var parser = new FileIniDataParser();
                // Makes section and key lookups ignore case, so "Parameters" or "DATABASE_HOST" in
                // the file also match.
                parser.Parser.Configuration.CaseInsensitive = true;
                IniData data = parser.ReadFile(sLicenceFile);

                sHost = data["parameters"]["database_host"];
                sDatabase = data["parameters"]["database_name"];
                sPort = data["parameters"]["database_port"];
                sUsername = data["parameters"]["database_user"];
                sPassword = data["parameters"]["database_password"];

                // SQL Datenbankverbindung
                string sConnection = "Host=" + sHost + ";Username=" + sUsername + ";Password=" + sPassword + ";Port=" + sPort + ";Database=" + sDatabase;
                sMessageInternal = "Verbindung: " + sConnection + Environment.NewLine;

                // Lizenz Datei einlesen
                sMessageInternal = "Datei vorhanden? " + sLicenceHash + Environment.NewLine;
                // If the hash file is absent, sHash stays "" and the check below skips the
                // database entirely.
                if (File.Exists(sLicenceHash))
                {
                    sMessageInternal = sMessageInternal + "Lese Datei: " + sLicenceHash + Environment.NewLine;
                    // The file content is used verbatim, so a trailing newline becomes part of the
                    // stored and compared hash.
                    sHash = File.ReadAllText(sLicenceHash);
                }

                // Datenbank speichern
                try
                {
                    if (sHash != "")
                    {
                        sMessageInternal = sMessageInternal + "Hash gelesen" + Environment.NewLine;

                        var conn = new NpgsqlConnection(sConnection);
                        conn.Open();
                        sMessageInternal = sMessageInternal + "Verbindung hergestellt" + Environment.NewLine;

                        try
                        {
                            // Prüfung vorhanden?
                            using (var cmd = new NpgsqlCommand("SELECT hash from license_hash where hash = @hash", conn))
                            {
                                cmd.Parameters.AddWithValue("@hash", sHash);
                                sMessageInternal = sMessageInternal + "Hash vorhanden?" + Environment.NewLine;
                                if (cmd.ExecuteScalar() == null)
                                {
                                    sMessageInternal = sMessageInternal + "Hash einfügen" + Environment.NewLine;
                                    // Speichern
                                    using (var cmd2 = new NpgsqlCommand("INSERT INTO license_hash(created_At, updated_At, hash, created_By, updated_By) values (now(), now() , @hash, (Select id FROM public.user limit 1), (Select id FROM public.user limit 1))", conn))
                                    {
                                        cmd2.Parameters.AddWithValue("@hash", sHash);
                                        cmd2.ExecuteScalar();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures of the lookup or insert are labelled 1, failures to open
                            // the connection 2, and failures while parsing inputs, reading the INI
                            // or reading files 3.
                            sMessageInternal = sMessageInternal + "Fehler 1:" + ex.ToString() + Environment.NewLine;
                        }
                    }

                }
                catch (Exception ex)
                {
                    sMessageInternal = sMessageInternal + "Fehler 2:" + ex.ToString() + Environment.NewLine;
                }

            }
            catch (Exception ex)
            {
                sMessageInternal = sMessageInternal + "Fehler 3:" + ex.ToString() + Environment.NewLine;
            }

            if (sShowResult == "Check")
            {
                MessageBox.Show(sMessageInternal);
            }
            return ActionResult.Success;
        }

        #endregion

        #region Folders

        /// <summary>
        /// Expects two fields: config file path|check. Reads connection settings from the INI file
        /// and asks the server for its data directory, falling back to a folder dialog. It then
        /// publishes APPDATADIR and the five connection values as session properties.
        /// </summary>
        [CustomAction]
        public static ActionResult GetServerEnvironment(Session session)
        {
            session.Log("Begin GetServerEnvironment");

            string sCustomActionData = "";
            string sHost = "";
            string sDatabase = "";
            string sUsername = "";
            string sPassword = "";
            string sPort = "";

            string sConfigFile = "";
            string sCheck = "";

            string sMessageInternal = "";
            string sErrorInternal = "";
            string sStatusInternal = "";

            string sDataDir = "";

            try
            {
                sCustomActionData = session["CustomActionData"];
                string[] aParams = sCustomActionData.Split('|');
                int z = 1;
                foreach (string aParam in aParams)
                {
                    switch (z)
                    {
                        case 1: // aConfigFile
                            sConfigFile = aParam;
                            break;
                        case 2: // Check
                            sCheck = aParam;
                            break;
                    }
                    z++;
                }

                // read config file
                var parser = new FileIniDataParser();
                parser.Parser.Configuration.CaseInsensitive = true;
                IniData data = parser.ReadFile(sConfigFile);
                sHost = data["parameters"]["database_host"];
                sDatabase = data["parameters"]["database_name"];
                sPort = data["parameters"]["database_port"];
                sUsername = data["parameters"]["database_user"];
                sPassword = data["parameters"]["database_password"];
                // An empty port key falls back to 5432, the PostgreSQL default. InsertLicence has
                // no such fallback.
                if (sPort == "")
                {
                    sPort = "5432";
                }

                // No Database part here; each helper appends the database it needs.
                string sConnection = "Host=" + sHost + ";Username=" + sUsername + ";Password=" + sPassword + ";Port=" + sPort;

                sDataDir = "";
                // The status is only shown in the Check message box; unlike DBInit, it is not
                // written to the session.
                sStatusInternal = "NO_CONNECTION";
                if (ServerExists(sConnection, "postgres", ref sMessageInternal, ref sErrorInternal))
                {
                    if (DatabaseExists(sConnection, sDatabase, ref sMessageInternal, ref sErrorInternal))
                    {
                        sDataDir = SelectFirstAsString(sConnection, sDatabase, "SELECT setting FROM pg_settings WHERE category = 'File Locations' and name = 'data_directory'", ref sErrorInternal);
                        // The server reports the path with forward slashes. For example,
                        // "C:/pg/data" becomes "C:\pg\data\", with exactly one trailing backslash.
                        // No row, as for a user without the right to read it, stays "".
                        sDataDir = sDataDir.Replace("/", "\\");
                        if (sDataDir != "")
                        {
                            sDataDir = sDataDir.TrimEnd('\\') + "\\";
                        }
                        sStatusInternal = "OK";
                    }
                }

                // Directory.Exists("") is false, so the dialog opens when no path was read. It
                // also opens when the server's path does not exist on this machine, as when the
                // server runs on another host. Cancelling keeps the previous value, possibly "".
                if (!Directory.Exists(sDataDir))
                {
                    var aFolderBrowser = new FolderBrowserDialog();
                    aFolderBrowser.Description = "Datenverzeichnis";
                    aFolderBrowser.SelectedPath = @"C:\";
                    DialogResult result = aFolderBrowser.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        // A folder picked here is stored as the dialog returns it, without the
                        // trailing backslash added to the server path above.
                        sDataDir = aFolderBrowser.SelectedPath;
                    }
                }

                // Set even when the value is "". The connection properties below are published
                // whether or not the server was reachable.
                session["APPDATADIR"] = sDataDir;

                session["SERVER_PROP"] = sHost;
                session["DATABASE_PROP"] = sDatabase;
                session["USERNAME_PROP"] = sUsername;
                session["PASSWORD_PROP"] = sPassword;
                session["PORT_PROP"] = sPort;

                if (sCheck == "Check")
                {
                    MessageBox.Show(sMessageInternal + Environment.NewLine + Environment.NewLine + sErrorInternal + "Aktion: " + sStatusInternal + Environment.NewLine + " Parameter: " + sDataDir + Environment.NewLine + sHost + Environment.NewLine + sDatabase + Environment.NewLine + sUsername + Environment.NewLine + sPassword + Environment.NewLine + sPort + "Message: " + sMessageInternal);
                }
            }
            catch (Exception ex)
            {
                // On an exception, this box appears regardless of the Check flag. The session
                // properties not yet assigned at that point stay unset.
                MessageBox.Show("Fehler GetServerEnvironment: " + ex.Message);
            }
            return ActionResult.Success;
        }

        #endregion

        #region DB Init

        /// <summary>
        /// Expects seven fields and writes one decision to DBCONNECT. NO_CONNECTION is set when the
        /// server cannot be reached, CREATE_DB when the database or its version is missing,
        /// MIGRATE_DB when the installed version is older, and NO_CREATE_OR_MIGRATE_DB when it is
        /// equal or newer.
        /// </summary>
        [CustomAction]
        public static ActionResult DBInit(Session session)
        {
            session.Log("Begin DBInit");

            string sCustomActionData = "";
            string sHost = "";
            string sDatabase = "";
            string sUsername = "";
            string sPassword = "";
            string sPort = "";

            string sCheck = "";

            string sNewVersion = "";
            string sMessageInternal = "";
            string sErrorInternal = "";

            string sConnection = "";
            string sStatus = "";

            try
            {
                // Fields: host|database|user|password|port|new version|check.
                sCustomActionData = session["CustomActionData"];
                string[] aParams = sCustomActionData.Split('|');
                int z = 1;
                foreach (string aParam in aParams)
                {
                    switch (z)
                    {
                        case 1: // Host
                            sHost = aParam;
                            break;
                        case 2: // Database
                            sDatabase = aParam;
                            break;
                        case 3: // Username
                            sUsername = aParam;
                            break;
                        case 4: // Password
                            sPassword = aParam;
                            break;
                        case 5: // Port
                            sPort = aParam;
                            break;
                        case 6: // NewVersion
                            sNewVersion = aParam;
                            break;
                        case 7: // Check
                            sCheck = aParam;
                            break;
                    }
                    z++;
                }

                // SQL Datenbankverbindung
                sConnection = "Host=" + sHost + ";Username=" + sUsername + ";Password=" + sPassword + ";Port=" + sPort;

                // Host vorhanden?
                sStatus = "NO_CONNECTION";
                // "postgres" is the database used for the reachability test, independent of
                // sDatabase.
                if (ServerExists(sConnection, "postgres", ref sMessageInternal, ref sErrorInternal))
                {
                    // Datenbank / schema vorhanden?
                    if (DatabaseExists(sConnection, sDatabase, ref sMessageInternal, ref sErrorInternal))
                    {
                        // Version?
                        VersionCheck vCheck = CheckVersion(sConnection, sDatabase, sNewVersion, ref sMessageInternal, ref sErrorInternal);
                        // Flags are tested one after another, not with else. Because at most one
                        // comparison flag can be true and None excludes them, exactly one
                        // assignment applies when any flag is set.
                        if (vCheck.Greater) // Installierte Version ist größer!
                        {
                            sStatus = "NO_CREATE_OR_MIGRATE_DB";
                        }
                        if (vCheck.Smaller) // Installierte Version ist kleiner
                        {
                            sStatus = "MIGRATE_DB";
                        }
                        if (vCheck.Equal) // Versionen sind gleich
                        {
                            sStatus = "NO_CREATE_OR_MIGRATE_DB";
                        }
                        if (vCheck.None) // Keine Version?!
                        {
                            sStatus = "CREATE_DB";
                        }
                    }
                    else
                    {
                        // A database that could not be confirmed, including when the check query
                        // failed, leads to CREATE_DB.
                        sStatus = "CREATE_DB";
                    }
                }

                // Not reached when an exception occurs above; the empty catch then leaves
                // DBCONNECT as it was.
                session["DBCONNECT"] = sStatus;

                if (sCheck == "Check")
                {
                    MessageBox.Show(sMessageInternal + Environment.NewLine + Environment.NewLine + sErrorInternal + "Aktion: " + sStatus);
                }

            }
            catch (Exception)
            {
            }
            return ActionResult.Success;
        }

        #endregion

        #region Port

        /// <summary>
        /// Collects every port at or above startingPort that is in use as a local TCP connection
        /// end, a TCP listener or a UDP listener. It then scans upward from startingPort for the
        /// first number not in that list. Example: with 443 and 444 listening, a start of 443
        /// returns 445.
        /// </summary>
        public static int GetAvailablePort(int startingPort)
        {
            IPEndPoint[] endPoints;
            List<int> portArray = new List<int>();

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            //getting active connections
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();
            portArray.AddRange(from n in connections
                               where n.LocalEndPoint.Port >= startingPort
                               select n.LocalEndPoint.Port);

            //getting active tcp listners
            endPoints = properties.GetActiveTcpListeners();
            portArray.AddRange(from n in endPoints
                               where n.Port >= startingPort
                               select n.Port);

            //getting active udp listeners
            endPoints = properties.GetActiveUdpListeners();
            portArray.AddRange(from n in endPoints
                               where n.Port >= startingPort
                               select n.Port);

            portArray.Sort();

            // The scan stops below UInt16.MaxValue, so 65535 itself is never returned.
            for (int i = startingPort; i < UInt16.MaxValue; i++)
                if (!portArray.Contains(i))
                    return i;

            // 0 means every port from startingPort through 65534 is in use.
            return 0;
        }

        /// <summary>
        /// Stores the first free port from 443 upward in TCPPORT. There is no catch, so an
        /// exception from the network query propagates to the installer.
        /// </summary>
        [CustomAction]
        public static ActionResult GetFreePort(Session session)
        {
            string sPort = "";
            int mPort = GetAvailablePort(443);
            sPort = mPort.ToString();

            session["TCPPORT"] = sPort;
            return ActionResult.Success;
        }

        /// <summary>
        /// Reads a stored Port value into TCPPORT, defaulting to "443".
        /// </summary>
        [CustomAction]
        public static ActionResult GetPort(Session session)
        {
            string sPort = "443";

            // The 64-bit registry view is requested explicitly, so a 32-bit custom action process
            // still reads the 64-bit HKLM hive rather than the redirected one.
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // OpenSubKey returns null when the key does not exist, which keeps the default port.
            localKey = localKey.OpenSubKey(@"SOFTWARE\belritro GmbH\belritro");
            if (localKey != null)
            {
                // If the key exists but has no Port value, the default stays.
                sPort = localKey.GetValue("Port", sPort).ToString();
                localKey.Close();
            }
            session["TCPPORT"] = sPort;
            return ActionResult.Success;
        }

        /// <summary>
        /// Expects one field, the requested port. The port counts as free only if GetAvailablePort
        /// returns that same number. Either way, TCPPORT receives the port found, so a busy port is
        /// replaced by the next free one. Example: 8443 busy and 8444 free gives PORTFREE NO and
        /// TCPPORT 8444.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckPort(Session session)
        {
            session.Log("Begin CheckPort");

            string sPortTemp = "";
            string sPort = "";
            string sCustomActionData = "";

            try
            {
                sCustomActionData = session["CustomActionData"];
                string[] aParams = sCustomActionData.Split('|');
                int z = 1;
                foreach (string aParam in aParams)
                {
                    switch (z)
                    {
                        case 1:
                            sPortTemp = aParam;
                            break;

                    }
                    z++;
                }

                // Int32.Parse throws on "" or non-digits. The empty catch then returns Success
                // without setting PORTFREE or TCPPORT.
                int mPort = GetAvailablePort(Int32.Parse(sPortTemp));
                sPort = mPort.ToString();
                // The comparison is on strings, so an input such as "0443" parses to 443 but is
                // reported as busy, with 443 suggested when that port is free.
                if (sPort == sPortTemp)
                {
                    session["PORTFREE"] = "YES";
                    session["TCPPORT"] = sPort;
                    return ActionResult.Success;
                }
                else
                {
                    MessageBox.Show("Der ausgewählte Port " + sPortTemp + " ist belegt. Nächster freier Port ist: " + sPort + ". Korrigieren Sie Ihre Eingabe!");
                    session["PORTFREE"] = "NO";
                    session["TCPPORT"] = sPort;
                    return ActionResult.Success;
                }
            }
            catch (Exception)
            {
            }
            return ActionResult.Success;
        }
        #endregion
    }
}
