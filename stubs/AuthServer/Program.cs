// A stand-in for the remote authentication service that src/BlueprintCentralAuth.cs posts its forms to.
// It answers the service's fn_*.asp pages on the root URL given as its argument, keeps its users and
// logins in memory, and prints each mail it "sends" and each system log entry it stores.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BlueprintCentral.Authentication.Stubs
{
    /// <summary>
    /// A user registered with the stand-in service
    /// </summary>
    class User
    {
        public int ProfileID;
        public string Email = String.Empty;
        public string FirstName = String.Empty;
        public string LastName = String.Empty;
        public string Password = String.Empty;
    }

    /// <summary>
    /// A live login: the user and the application that user logged in to
    /// </summary>
    class Login
    {
        public int ApplicationID;
        public User User;
    }

    /// <summary>
    /// Serves the authentication service's pages, one request at a time
    /// </summary>
    class Program
    {
        private static List<User> users = new List<User>();
        private static Dictionary<string, Login> logins = new Dictionary<string, Login>();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                NameValueCollection form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
                string answer;
                try
                {
                    answer = Answer(Path.GetFileName(context.Request.Url.AbsolutePath), form, context.Response);
                }
                catch (FormatException ex)
                {
                    context.Response.StatusCode = 400;
                    answer = ex.Message;
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Carries out the request for the named page and returns the body of its answer
        /// </summary>
        private static string Answer(string page, NameValueCollection form, HttpListenerResponse response)
        {
            int applicationID = Convert.ToInt32(form["applicationid"]);
            string email = form["email"] ?? String.Empty;
            User user;
            switch (page)
            {
                case "fn_register.asp":
                    if (email == String.Empty || users.Exists(u => u.Email == email))
                    {
                        return Refuse(response, 409, "email is empty or already registered");
                    }
                    user = new User();
                    user.ProfileID = users.Count + 1;
                    user.Email = email;
                    user.FirstName = form["firstname"] ?? String.Empty;
                    user.LastName = form["lastname"] ?? String.Empty;
                    user.Password = Guid.NewGuid().ToString("N").Substring(0, 8);
                    users.Add(user);
                    Mail(email, "Registration", "Your password is " + user.Password);
                    return "registered";
                case "fn_authenticate.asp":
                    return Authenticate(applicationID, email, form, response);
                case "fn_logout.asp":
                    int profileID = Convert.ToInt32(form["userprofileid"]);
                    foreach (KeyValuePair<string, Login> login in new List<KeyValuePair<string, Login>>(logins))
                    {
                        if (login.Value.ApplicationID == applicationID && login.Value.User.ProfileID == profileID)
                        {
                            logins.Remove(login.Key);
                        }
                    }
                    return "logged out";
                case "fn_passwordreminder.asp":
                    user = users.Find(u => u.Email == email);
                    if (user == null)
                    {
                        return Refuse(response, 404, "unknown email");
                    }
                    Mail(email, "Password reminder", "Your password is " + user.Password);
                    return "reminded";
                case "fn_updateuserprofile.asp":
                    user = FindUser(form["userid"]);
                    if (user == null)
                    {
                        return Refuse(response, 404, "unknown user");
                    }
                    user.Email = email == String.Empty ? user.Email : email;
                    user.Password = String.IsNullOrEmpty(form["password"]) ? user.Password : form["password"];
                    return "updated";
                case "fn_log.asp":
                    Console.WriteLine("log (application " + applicationID + ", user " + form["userid"] + "): " + form["entry"]);
                    return "logged";
                case "fn_emailwebmaster.asp":
                    Mail("webmaster of application " + applicationID, form["subject"], form["body"]);
                    return "sent";
                case "fn_emailtouser.asp":
                    user = FindUser(form["userid"]);
                    if (user == null)
                    {
                        return Refuse(response, 404, "unknown user");
                    }
                    string[] pairs = (form["namevaluepairs"] ?? String.Empty).Split('&');
                    MatchEvaluator value = m =>
                    {
                        int index = Convert.ToInt32(m.Groups[1].Value);
                        return index < pairs.Length ? pairs[index].Substring(pairs[index].IndexOf('=') + 1) : m.Value;
                    };
                    Mail(user.Email, Regex.Replace(form["subject"] ?? String.Empty, @"\$nvp:(\d+)", value),
                        Regex.Replace(form["body"] ?? String.Empty, @"\$nvp:(\d+)", value));
                    return "sent";
                default:
                    return Refuse(response, 404, "no such page");
            }
        }

        /// <summary>
        /// Logs a user in by the GUID of a live login of the application, or by email and password;
        /// the answer is in the BC-* headers, and in the body as well when resultformat is xml
        /// </summary>
        private static string Authenticate(int applicationID, string email, NameValueCollection form, HttpListenerResponse response)
        {
            string guid = form["guid"] ?? String.Empty;
            Login login;
            if (!logins.TryGetValue(guid, out login) || login.ApplicationID != applicationID)
            {
                User user = users.Find(u => u.Email == email && u.Password == form["password"]);
                if (user == null)
                {
                    response.AddHeader("BC-ERROR", "invalid email, password or guid");
                    return "<ERROR>invalid email, password or guid</ERROR>";
                }
                guid = Guid.NewGuid().ToString();
                login = new Login();
                login.ApplicationID = applicationID;
                login.User = user;
                logins[guid] = login;
            }
            User found = login.User;
            string lastLogin = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            response.AddHeader("BC-ERROR", "*,");
            response.AddHeader("BC-USER-PROFILEID", found.ProfileID.ToString());
            response.AddHeader("BC-USER-FIRSTNAME", found.FirstName);
            response.AddHeader("BC-USER-LASTNAME", found.LastName);
            response.AddHeader("BC-USER-EMAIL", found.Email);
            response.AddHeader("BC-USER-ADMIN", "0");
            response.AddHeader("BC-USER-LASTLOGIN", lastLogin);
            response.AddHeader("BC-USER-GUID", guid);
            if (form["resultformat"] != "xml")
            {
                return String.Empty;
            }
            return "<USER><GUID>" + guid + "</GUID><LASTLOGIN>" + lastLogin + "</LASTLOGIN><ADMIN>0</ADMIN>"
                + "<ACCESSLEVEL>1</ACCESSLEVEL><PROFILEID>" + found.ProfileID + "</PROFILEID><EMAIL>" + found.Email
                + "</EMAIL><FIRSTNAME>" + found.FirstName + "</FIRSTNAME><LASTNAME>" + found.LastName + "</LASTNAME></USER>";
        }

        /// <summary>
        /// Finds the user with the profile id in the field, or null
        /// </summary>
        private static User FindUser(string userID)
        {
            int profileID = Convert.ToInt32(userID);
            return users.Find(u => u.ProfileID == profileID);
        }

        /// <summary>
        /// Sets the error status and returns its reason as the answer
        /// </summary>
        private static string Refuse(HttpListenerResponse response, int status, string reason)
        {
            response.StatusCode = status;
            return reason;
        }

        /// <summary>
        /// "Sends" a mail by printing it
        /// </summary>
        private static void Mail(string to, string subject, string body)
        {
            Console.WriteLine("mail to " + to + ": " + subject + " | " + body);
        }
    }
}
