// Stand-in for Windows Installer (Microsoft.Deployment.WindowsInstaller), the host that loads
// these custom actions. It holds only the members that the actions call: a Session keeps its
// properties and writes each Log line and each Message record to standard output.
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    public enum InstallMessage
    {
        ActionStart,
        Progress
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Record
    {
        private readonly object[] fields;

        public Record(int fieldCount)
        {
            fields = new object[fieldCount + 1];
        }

        public object this[int field]
        {
            set { fields[field] = value; }
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 1; i < fields.Length; i++)
            {
                text.Append(i == 1 ? "" : " ").Append(i).Append(": ").Append(fields[i]);
            }
            return text.ToString();
        }
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A property that was never set reads as "", as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get { return properties.TryGetValue(property, out string value) ? value : ""; }
            set { properties[property] = value; }
        }

        public IEnumerable<KeyValuePair<string, string>> Properties
        {
            get { return properties; }
        }

        public void Log(string msg)
        {
            Console.WriteLine("Log: " + msg);
        }

        public void Message(InstallMessage messageType, Record record)
        {
            Console.WriteLine("Message " + messageType + ": " + record);
        }
    }
}
