using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomActionsTests
{
    /// <summary>
    /// What the tests share: a Session as the host hands it in, a person answering the dialogs,
    /// and the PostgreSQL server that .ci/run starts (127.0.0.1:5432, postgres/postgres).
    /// </summary>
    static class Support
    {
        public const string Host = "127.0.0.1";
        public const string Port = "5432";
        public const string User = "postgres";
        public const string Password = "postgres";

        public static Session SessionWith(string customActionData)
        {
            Session session = new Session();
            session["CustomActionData"] = customActionData;
            return session;
        }

        /// <summary>
        /// Runs the action while a person answers every dialog it opens; returns how many there were.
        /// </summary>
        public static int AnsweringDialogs(DialogResult answer, Action action)
        {
            int answered = 0;
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        form.DialogResult = answer;
                        answered++;
                    }
                };
                timer.Start();
                action();
            }
            return answered;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Connection(string database)
        {
            return "Host=" + Host + ";Port=" + Port + ";Username=" + User + ";Password=" + Password + ";Database=" + database;
        }

        /// <summary>
        /// A new database with the schema that ships beside DBConnect, and one user.
        /// </summary>
        public static string CreateDatabase(bool withSchema = true)
        {
            string database = "test_" + Guid.NewGuid().ToString("N");
            Scalar("postgres", "CREATE DATABASE " + database);
            if (withSchema)
            {
                Scalar(database, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
                Scalar(database, "INSERT INTO \"user\" DEFAULT VALUES");
            }
            return database;
        }

        public static object Scalar(string database, string sql, params object[] values)
        {
            using (var conn = new NpgsqlConnection(Connection(database)))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("p" + i, values[i]);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
