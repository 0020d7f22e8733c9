/*
 * Runs the DBConnect custom actions against a live PostgreSQL server and checks their effect on
 * the database or on the Session properties. Most tests make a fresh database through Support and
 * pass the action a Session whose CustomActionData is a pipe-joined argument string. InsertLicence
 * and GetServerEnvironment instead read their connection from a parameters.ini that LicenceIni
 * writes. GetServerEnvironment's dialogs are answered with Cancel, and AnsweringDialogs counts
 * them, so the count shows which branch ran.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DBConnect;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using static CustomActionsTests.Support;

namespace CustomActionsTests
{
    public class DatabaseJobTests
    {
        /// <summary>
        /// Writes a [parameters] section into a new temp folder that points at Host with the given
        /// database, port and user. An empty port or another role lets a test aim the action at the
        /// default port or at a user without rights.
        /// </summary>
        static string LicenceIni(string database, string port, string user = User)
        {
            string ini = Path.Combine(TempFolder(), "parameters.ini");
            File.WriteAllText(ini, "[parameters]\ndatabase_host = " + Host + "\ndatabase_name = " + database + "\ndatabase_port = " + port
                + "\ndatabase_user = " + user + "\ndatabase_password = " + Password + "\n");
            return ini;
        }

        [Fact]
        public void InsertReportsStoresEveryFileOfTheFolder()
        {
            string database = CreateDatabase();
            string folder = TempFolder();
            // One file sits in a subfolder, so a count of 2 shows the action walks subfolders and
            // stores each row under the bare file name.
            Directory.CreateDirectory(Path.Combine(folder, "monat"));
            File.WriteAllText(Path.Combine(folder, "umsatz.rpt"), "Umsatz");
            File.WriteAllText(Path.Combine(folder, "monat", "kunden.rpt"), "Kunden");

            // CustomActionData order is host, database, user, password, port and folder, then an
            // empty last field from the trailing separator.
            Assert.Equal(ActionResult.Success, CustomActions.InsertReports(SessionWith(string.Join("|", Host, database, User, Password, Port, folder, ""))));
            Assert.Equal(2L, Scalar(database, "SELECT count(*) FROM report"));
            Assert.Equal("Umsatz", Scalar(database, "SELECT content FROM report WHERE name = 'umsatz.rpt'"));
            Assert.Equal("Kunden", Scalar(database, "SELECT content FROM report WHERE name = 'kunden.rpt'"));

            // A folder that does not exist adds no row and still ends in Success.
            Assert.Equal(ActionResult.Success, CustomActions.InsertReports(SessionWith(string.Join("|", Host, database, User, Password, Port, folder + "_fehlt", ""))));
            Assert.Equal(2L, Scalar(database, "SELECT count(*) FROM report"));
        }

        [Fact]
        public void InsertLicenceStoresTheHashOnce()
        {
            string database = CreateDatabase();
            string ini = LicenceIni(database, Port);
            string hash = Path.Combine(TempFolder(), "licence.hash");

            // No hash file exists yet, so this call must leave license_hash empty.
            CustomActions.InsertLicence(SessionWith(ini + "|" + hash + "|"));
            Assert.Equal(0L, Scalar(database, "SELECT count(*) FROM license_hash"));

            File.WriteAllText(hash, "9f86d081884c7d659a2feaa0c55ad015");
            // Two calls with the same hash file must still leave one row, so a repeated install
            // does not duplicate it.
            CustomActions.InsertLicence(SessionWith(ini + "|" + hash + "|"));
            CustomActions.InsertLicence(SessionWith(ini + "|" + hash + "|"));
            Assert.Equal(1L, Scalar(database, "SELECT count(*) FROM license_hash"));
            // The row must point created_by and updated_by at the one user that CreateDatabase
            // inserted; "user" is quoted because it is a reserved word in PostgreSQL.
            Assert.Equal(1L, Scalar(database, "SELECT count(*) FROM license_hash l JOIN \"user\" u ON u.id = l.created_by AND u.id = l.updated_by WHERE l.hash = @p0", "9f86d081884c7d659a2feaa0c55ad015"));
        }

        [Fact]
        public void GetServerEnvironmentTakesTheDataDirectoryOrAsksForIt()
        {
            Session session = SessionWith(LicenceIni("postgres", "") + "|");
            // A reachable server queried by the superuser opens no dialog, so the count is 0.
            Assert.Equal(0, AnsweringDialogs(DialogResult.Cancel, () => CustomActions.GetServerEnvironment(session)));
            string dataDirectory = (string)Scalar("postgres", "SHOW data_directory");
            // The expected value is the server's data_directory with forward slashes turned to
            // backslashes and exactly one trailing backslash, e.g. /var/lib/pg/data becomes
            // \var\lib\pg\data\.
            Assert.Equal(dataDirectory.Replace('/', '\\').TrimEnd('\\') + "\\", session["APPDATADIR"]);
            Assert.Equal(Host, session["SERVER_PROP"]);
            Assert.Equal("postgres", session["DATABASE_PROP"]);
            Assert.Equal(User, session["USERNAME_PROP"]);
            Assert.Equal(Password, session["PASSWORD_PROP"]);
            // LicenceIni was given an empty port, so 5432 here shows that the action falls back to
            // this port instead of copying the empty value.
            Assert.Equal("5432", session["PORT_PROP"]);

            // No server on that port: the folder dialog, cancelled.
            Session unreachable = SessionWith(LicenceIni("postgres", "1") + "|");
            // Port 1 has no server, so one dialog opens; the cancelled dialog leaves APPDATADIR
            // unset, while PORT_PROP still takes the ini's value.
            Assert.Equal(1, AnsweringDialogs(DialogResult.Cancel, () => CustomActions.GetServerEnvironment(unreachable)));
            Assert.Equal("", unreachable["APPDATADIR"]);
            Assert.Equal("1", unreachable["PORT_PROP"]);

            // A user without the right to read the data directory: the folder dialog too.
            string role = "test_" + Guid.NewGuid().ToString("N");
            // The fresh LOGIN role gets no further grants, and an ordinary role cannot read
            // data_directory.
            Scalar("postgres", "CREATE ROLE " + role + " LOGIN PASSWORD '" + Password + "'");
            Session withoutRight = SessionWith(LicenceIni("postgres", Port, role) + "|");
            Assert.Equal(1, AnsweringDialogs(DialogResult.Cancel, () => CustomActions.GetServerEnvironment(withoutRight)));
            Assert.Equal("", withoutRight["APPDATADIR"]);
        }

        static string DBInit(string database, string password, string newVersion)
        {
            // CustomActionData is host, database, user, password, port and the version being
            // installed; DBCONNECT holds the action's decision.
            Session session = SessionWith(string.Join("|", Host, database, User, password, Port, newVersion, ""));
            CustomActions.DBInit(session);
            return session["DBCONNECT"];
        }

        [Fact]
        public void DBInitDecidesWhatTheInstallDoesWithTheDatabase()
        {
            string database = CreateDatabase();
            string withoutSchema = CreateDatabase(withSchema: false);

            // A wrong password gives NO_CONNECTION even though the database exists.
            Assert.Equal("NO_CONNECTION", DBInit(database, "falsch", "1.10"));
            Assert.Equal("CREATE_DB", DBInit("fehlt_" + Guid.NewGuid().ToString("N"), Password, "1.10"));
            // A missing database, one without the schema, and one with the schema but no
            // version.schema option all lead to CREATE_DB.
            Assert.Equal("CREATE_DB", DBInit(withoutSchema, Password, "1.10"));
            Assert.Equal("CREATE_DB", DBInit(database, Password, "1.10"));

            Scalar(database, "INSERT INTO option (name, value) VALUES ('version.schema', @p0)", "1.9");
            // A stored 1.9 against 1.10 must mean MIGRATE_DB, so versions compare by numeric
            // parts, because as plain strings "1.10" sorts before "1.9".
            Assert.Equal("MIGRATE_DB", DBInit(database, Password, "1.10"));
            // An equal or older install version leaves the database as it is.
            Assert.Equal("NO_CREATE_OR_MIGRATE_DB", DBInit(database, Password, "1.9"));
            Assert.Equal("NO_CREATE_OR_MIGRATE_DB", DBInit(database, Password, "1.8"));
        }
    }
}
