using System;

namespace BlueprintCentral.Authentication.Example
{
    /// <summary>
    /// A caller of the library that takes its application id and root URL from App.config
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            AuthenticationManager manager = new AuthenticationManager();
            if (args.Length == 4 && args[0] == "register")
            {
                return Report(manager.RegisterUser(args[1], args[2], args[3]), "register", manager);
            }
            if (args.Length == 3 && args[0] == "login")
            {
                AuthenticatedUser user;
                if (!manager.AuthenticateUser(args[1], args[2], String.Empty, out user))
                {
                    return Report(false, "login", manager);
                }
                Console.WriteLine(user);
                return Report(manager.Logout(user.UserProfileID), "logout", manager);
            }
            Console.Error.WriteLine("usage: register EMAIL FIRST LAST | login EMAIL PASSWORD");
            return 2;
        }

        /// <summary>
        /// Says whether the call succeeded, with the manager's error message where it holds one
        /// </summary>
        private static int Report(bool succeeded, string call, AuthenticationManager manager)
        {
            if (succeeded)
            {
                Console.WriteLine(call + ": done");
                return 0;
            }
            Console.WriteLine(call + ": " + (manager.ErrorMessage == String.Empty ? "failed" : manager.ErrorMessage));
            return 1;
        }
    }
}
