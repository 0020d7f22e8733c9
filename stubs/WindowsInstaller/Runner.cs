// Stand-in for the host's part of running a custom action:
//   mono Microsoft.Deployment.WindowsInstaller.exe <custom-action DLL> <ActionName> NAME=VALUE ...
// loads the DLL, creates the Session with the given properties, calls the public static
// [CustomAction] method of that name, then prints the ActionResult and every property.
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.Deployment.WindowsInstaller
{
    public static class Runner
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Microsoft.Deployment.WindowsInstaller.exe <DLL> <ActionName> [NAME=VALUE ...]");
                return 2;
            }

            MethodInfo action = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(method => method.Name == args[1] && method.IsDefined(typeof(CustomActionAttribute), false));
            if (action == null)
            {
                Console.Error.WriteLine("no [CustomAction] " + args[1] + " in " + args[0]);
                return 2;
            }

            Session session = new Session();
            foreach (string property in args.Skip(2))
            {
                int equals = property.IndexOf('=');
                session[property.Substring(0, equals)] = property.Substring(equals + 1);
            }

            ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });

            Console.WriteLine("ActionResult=" + result);
            foreach (var property in session.Properties)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
