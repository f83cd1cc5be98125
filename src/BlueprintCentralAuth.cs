using System;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Globalization;
using System.Configuration;

namespace BlueprintCentral.Authentication
{
    /// <summary>
    /// This class provides a set of operations used to managed and authenticate user access to user protected resources
    /// </summary>
    public class AuthenticationManager
    {
        private int applicationID;
        private AuthenticationData dataObj;
        /// <summary>
        /// Holds the message of the most recent failure. It is never cleared, so after a later
        /// successful call it still describes the earlier failure.
        /// </summary>
        private string errorMessage = String.Empty;

        /// <summary>
        /// Creates the authentication manager
        /// </summary>
        public AuthenticationManager()
        {
            // Convert.ToInt32 returns 0 when the ApplicationID setting is absent and throws
            // FormatException when it is not numeric.
            applicationID = Convert.ToInt32(ConfigurationManager.AppSettings["ApplicationID"]);
            dataObj = new AuthenticationData();
        }

        /// <summary>
        /// Creates the authentication manager using the provided applicationID
        /// </summary>
        public AuthenticationManager(int applicationID)
        {
            this.applicationID = applicationID;
            dataObj = new AuthenticationData();
        }

        /// <summary>
        /// Creates the authentication manager using the specified root URL 
        /// (normally you wouldn't want to do this since non-local clients should set a specific application id)
        /// Use the constructor that also provides an applicationID
        /// </summary>
        public AuthenticationManager(string rootURL)
        {
            applicationID = Convert.ToInt32(ConfigurationManager.AppSettings["ApplicationID"]);
            // Only the URL is overridden; the application id still comes from configuration.
            dataObj = new AuthenticationData(rootURL);
        }

        /// <summary>
        /// Creates the authentication manager with the specified applicationID and rootURL
        /// 
        /// NOTE: the specified rootURL should be published over SSL to prevent interception of login credentials
        /// </summary>
        public AuthenticationManager(int applicationID, string rootURL)
        {
            this.applicationID = applicationID;
            dataObj = new AuthenticationData(rootURL);
        }

        /// <summary>
        /// The last error message captured from a failed operation
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
        }

        /// <summary>
        /// Sends an email to the BlueprintCentral Webmaster
        /// </summary>
        /// <param name="subjectHeader"></param>
        /// <param name="bodyContent"></param>
        /// <returns></returns>
        public bool SendEmailToWebmaster(string subjectHeader, string bodyContent)
        {
            try
            {
                // Any exception, including a non-success HTTP status, is caught and reported as
                // false with a fixed message.
                dataObj.SendEmailToWebmaster(applicationID, subjectHeader, bodyContent);
                return true;
            }
            catch
            {
                errorMessage = "failed to send email!";
                return false;
            }
        }

        /// <summary>
        /// Sends an email to a user and allows for name value pair replacement.
        /// use '$nvp:?' as the NVP notation in the subjectHeader or bodyContent parameters
        /// where a '?' represents the index of the each nameValuePair setting
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="subjectHeader"></param>
        /// <param name="bodyContent"></param>
        /// <param name="nameValuePairs"></param>
        /// <returns></returns>
        public bool SendEmailToUser(int userID, string subjectHeader, string bodyContent, string nameValuePairs)
        {
            try
            {
                dataObj.SendEmailToUser(applicationID, userID, subjectHeader, bodyContent, nameValuePairs);
                return true;
            }
            catch
            {
                errorMessage = "failed to send email!";
                return false;
            }
        }

        /// <summary>
        /// Attempts to update the specified users email address and/or password
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="emailAddress"></param>
        /// <param name="userPassword"></param>
        /// <returns></returns>
        public bool UpdateUserProfile(int userID, string emailAddress, string userPassword)
        {
            try
            {
                dataObj.UpdateUserProfile(userID, emailAddress, userPassword);
                return true;
            }
            catch
            {
                errorMessage = "failed to update user profile!";
                return false;
            }
        }

        /// <summary>
        /// Logs the specified user out of BlueprintCentral services owned by this application
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public bool Logout(int userID)
        {
            try
            {
                dataObj.Logout(applicationID, userID);
                return true;
            }
            catch
            {
                errorMessage = "failed to logout user!";
                return false;
            }
        }

        /// <summary>
        /// Adds an entry to the system log table.
        /// </summary>
        /// <param name="logEntry"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public bool SystemLog(string logEntry, int userID)
        {
            try
            {
                dataObj.SystemLog(applicationID, logEntry, userID);
                return true;
            }
            catch
            {
                errorMessage = "failed to add to system log!";
                return false;
            }
        }

        /// <summary>
        /// Password Reminder is called by the caller of the authentication manager to
        /// tell BlueprintCentral to email a user's password to that user.
        /// </summary>
        /// <param name="emailAddress"></param>
        public bool PasswordReminder(string emailAddress)
        {
            try
            {
                dataObj.PasswordReminder(applicationID, emailAddress);
                return true;
            }
            catch
            {
                errorMessage = "failed to remind password!";
                return false;
            }
        }

        /// <summary>
        /// Registers a user using the specified first name, last name, and email address.
        /// 
        /// </summary>
        /// <param name="registerEmail"></param>
        /// <param name="registerFirstName"></param>
        /// <param name="registerLastName"></param>
        /// <returns></returns>
        public bool RegisterUser(string registerEmail, string registerFirstName, string registerLastName)
        {
            try
            {
                dataObj.RegisterUser(applicationID, registerEmail, registerFirstName, registerLastName);
                return true;
            }
            catch (Exception ex)
            {
                // The exception text is appended here, unlike the email, logout and log wrappers,
                // which store a fixed message.
                errorMessage = "failed to register user! - " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Authenticates a user given an email address, password, and GUID
        /// </summary>
        /// <param name="loginEmail"></param>
        /// <param name="loginPassword"></param>
        /// <param name="loginGUID"></param>
        /// <param name="authenticatedUser"></param>
        /// <returns></returns>
        public bool AuthenticateUser(string loginEmail, string loginPassword, string loginGUID, out AuthenticatedUser authenticatedUser)
        {
            try
            {
                dataObj.AuthenticateUser(applicationID, loginEmail, loginPassword, loginGUID, out authenticatedUser);
                // Success is decided only by a non-empty UserGUID. The data layer hands back a
                // default user with an empty GUID when the server does not report success or the
                // response cannot be read, so those cases return false without setting
                // ErrorMessage.
                if (authenticatedUser.UserGUID == String.Empty)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "failed to authenticate user! - " + ex.Message;
                // Only an exception leaves the out parameter null. A plain false return still
                // gives a non-null user with default field values, so callers must test the return
                // value rather than the object.
                authenticatedUser = null;
                return false;
            }
        }

        /// <summary>
        /// Authenticates a user using the provided application ID, email address, password, and GUID
        /// </summary>
        /// <param name="applicationID"></param>
        /// <param name="loginEmail"></param>
        /// <param name="loginPassword"></param>
        /// <param name="loginGUID"></param>
        /// <param name="authenticatedUser"></param>
        /// <returns></returns>
        public bool AuthenticateUser(int applicationID, string loginEmail, string loginPassword, string loginGUID, out AuthenticatedUser authenticatedUser)
        {
            try
            {
                // Uses the applicationID parameter, which hides the field, so the application id
                // given to the constructor is ignored for this call.
                dataObj.AuthenticateUser(applicationID, loginEmail, loginPassword, loginGUID, out authenticatedUser);
                if (authenticatedUser.UserGUID == String.Empty)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "failed to authenticate user! - " + ex.Message;
                authenticatedUser = null;
                return false;
            }
        }

    }

    /// <summary>
    /// Defines a logged in user
    /// </summary>
    [Serializable()]
    public class AuthenticatedUser
    {
        /// <summary>
        /// An instance with an empty userGUID stands for a failed login. Every construction path
        /// leaves it empty unless a GUID value was supplied.
        /// </summary>
        private int userProfileID;
        private bool isAdmin;
        private int userAccessLevel;
        private string firstName = String.Empty;
        private string lastName = String.Empty;
        private string emailAddress = String.Empty;
        /// <summary>
        /// Defaults to the construction time, so a user built without a login date reports the
        /// moment it was created.
        /// </summary>
        private DateTime lastLoggedInDate = DateTime.Now;
        private string userGUID = String.Empty;

        /// <summary>
        /// Creates an authenticated user
        /// </summary>
        public AuthenticatedUser() {}

        /// <summary>
        /// Creates and authenticated user
        /// </summary>
        /// <param name="userProfileID"></param>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        /// <param name="emailAddress"></param>
        /// <param name="isAdmin"></param>
        /// <param name="lastLoggedInDate"></param>
        /// <param name="userGUID"></param>
        public AuthenticatedUser(int userProfileID, string firstName, string lastName, string emailAddress, bool isAdmin,
            DateTime lastLoggedInDate, string userGUID)
        {
            this.userProfileID = userProfileID;
            this.firstName = firstName;
            this.lastName= lastName;
            this.emailAddress = emailAddress;
            this.isAdmin = isAdmin;
            this.lastLoggedInDate = lastLoggedInDate;
            this.userGUID = userGUID;
        }

        /// <summary>
        /// Creates an authenticated user given an xml result
        /// </summary>
        /// <param name="xml"></param>
        public AuthenticatedUser(string xml)
        {
            // Every field is optional: a missing tag or an empty element keeps the field's
            // default. A failed date or integer conversion is swallowed and stops parsing, so
            // later tags keep their defaults. The GUID is read first, so it can be set even when
            // later fields are not.
            try
            {
                // The lazy match stops at the first closing tag, and only the first match is used
                // if the tag repeats. "(.|\n)" lets a value span lines.
                Regex regEx = new Regex(@"<GUID>(.|\n)*?</GUID>");
                MatchCollection matches = regEx.Matches(xml);
                string xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    // Strips the tags and any nested tags, leaving only the text. For example,
                    // "<GUID>ab12</GUID>" becomes "ab12". Entities are not decoded.
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        this.userGUID = xmlTag;
                    }
                }
                regEx = new Regex(@"<LASTLOGIN>(.|\n)*?</LASTLOGIN>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        // Parsed with en-US so the month/day order does not depend on the server's
                        // current culture.
                        this.lastLoggedInDate = Convert.ToDateTime(xmlTag, new CultureInfo("en-US"));
                    }
                }
                regEx = new Regex(@"<ADMIN>(.|\n)*?</ADMIN>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        // Only a trimmed value of exactly "1" grants admin. "0", "true" or any
                        // other text sets isAdmin to false.
                        this.isAdmin = xmlTag.Trim() == "1";
                    }
                }
                regEx = new Regex(@"<ACCESSLEVEL>(.|\n)*?</ACCESSLEVEL>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        // A non-numeric value throws here and ends parsing, leaving profile id,
                        // email and names at their defaults.
                        this.UserAccessLevel = Convert.ToInt32(xmlTag);
                    }
                }
                regEx = new Regex(@"<PROFILEID>(.|\n)*?</PROFILEID>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        this.userProfileID = Convert.ToInt32(xmlTag);
                    }
                }
                regEx = new Regex(@"<EMAIL>(.|\n)*?</EMAIL>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        this.emailAddress = xmlTag;
                    }
                }
                regEx = new Regex(@"<FIRSTNAME>(.|\n)*?</FIRSTNAME>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        this.firstName = xmlTag;
                    }
                }
                regEx = new Regex(@"<LASTNAME>(.|\n)*?</LASTNAME>");
                matches = regEx.Matches(xml);
                xmlTag = String.Empty;
                if (matches.Count > 0)
                {
                    xmlTag = matches[0].Groups[0].ToString();
                    xmlTag = Regex.Replace(xmlTag, "<(.|\\n)*?>", "");
                    if (xmlTag != "")
                    {
                        this.lastName = xmlTag;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The unique user profile id assigned by BlueprintCentral to this user
        /// </summary>
        public int UserProfileID
        {
            get
            {
                return userProfileID;
            }
            set
            {
                userProfileID = value;
            }
        }

        /// <summary>
        /// The user's first name
        /// </summary>
        public string FirstName
        {
            get
            {
                return firstName;
            }
            set
            {
                firstName = value;
            }
        }

        /// <summary>
        /// The user's last name
        /// </summary>
        public string LastName
        {
            get
            {
                return lastName;
            }
            set
            {
                lastName = value;
            }
        }

        /// <summary>
        /// The user's email address
        /// </summary>
        public string EmailAddress
        {
            get
            {
                return emailAddress;
            }
            set
            {
                emailAddress = value;
            }
        }

        /// <summary>
        /// Indicates if the user is an administrator
        /// </summary>
        public bool IsAdmin
        {
            get
            {
                return isAdmin;
            }
            set
            {
                isAdmin = value;
            }
        }

        /// <summary>
        /// The last date and time the user logged in
        /// </summary>
        public DateTime LastLoggedInDate
        {
            get
            {
                return lastLoggedInDate;
            }
            set
            {
                lastLoggedInDate = value;
            }
        }

        /// <summary>
        /// A unique GUID used to persist a user's login state
        /// </summary>
        public string UserGUID
        {
            get
            {
                return userGUID;
            }
            set
            {
                userGUID = value;
            }
        }

        /// <summary>
        /// The user's access level
        /// </summary>
        public int UserAccessLevel
        {
            get
            {
                return userAccessLevel;
            }
            set
            {
                userAccessLevel = value;
            }
        }

        /// <summary>
        /// Provides a string representation of an authenticated user
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The date uses the current culture rather than en-US. The tag names differ from those
            // the string constructor reads, so this output does not round-trip through it.
            string result = "<AuthenticatedUser>";
            result += "\r\n<userProfileID>" + this.userProfileID.ToString() + "</userProfileID>";
            result += "\r\n<firstName>" + this.firstName.ToString() + "</firstName>";
            result += "\r\n<lastName>" + this.lastName.ToString() + "</lastName>";
            result += "\r\n<emailAddress>" + this.emailAddress.ToString() + "</emailAddress>";
            result += "\r\n<lastLoggedInDate>" + this.lastLoggedInDate.ToString() + "</lastLoggedInDate>";
            result += "\r\n<userGUID>" + this.userGUID.ToString() + "</userGUID>";
            result += "\r\n<userAccessLevel>" + this.userAccessLevel.ToString() + "</userAccessLevel>";
            result += "\r\n</AuthenticatedUser>";
            return result;
        }
    }

    /// <summary>
    /// Provides low level communication with BlueprintCentral
    /// </summary>
    public class AuthenticationData
    {
        private string rootURL = String.Empty;

        /// <summary>
        /// Creates the data object using the root URL from the BlueprintCentralRootURL application setting
        /// </summary>
        public AuthenticationData ()
        {
            // The root URL is joined to page names by plain concatenation, so it must end with a
            // slash. A missing setting leaves just the page name.
            rootURL = ConfigurationManager.AppSettings["BlueprintCentralRootURL"];
        }

        /// <summary>
        /// Creates the data object using the specified root URL
        /// </summary>
        public AuthenticationData(string rootURL)
        {
            this.rootURL = rootURL;
        }

        /// <summary>
        /// This sends an email to the Webmaster for this application
        /// </summary>
        /// <param name="applicationID"></param>
        /// <param name="subjectHeader"></param>
        /// <param name="bodyContent"></param>
        public void SendEmailToWebmaster(int applicationID, string subjectHeader, string bodyContent)
        {
            string ASPRequestPage = "fn_emailwebmaster.asp";
            // Text values are URL-encoded so that "&" or "=" in user input cannot split into extra
            // form fields. Integers need no encoding.
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&subject=" + HttpUtility.UrlEncode(subjectHeader);
            PostData = PostData + "&body=" + HttpUtility.UrlEncode(bodyContent);
            ASPRequest(ASPRequestPage, PostData);
        }

        /// <summary>
        /// This sends an email to a user and allows for name value pair replacement.
        /// use '$nvp:?' as the NVP notation in the subjectHeader or bodyContent parameters
        /// where a '?' represents the index of the each nameValuePair setting
        /// </summary>
        /// <param name="applicationID"></param>
        /// <param name="userID"></param>
        /// <param name="subjectHeader"></param>
        /// <param name="bodyContent"></param>
        /// <param name="nameValuePairs"></param>
        public void SendEmailToUser(int applicationID, int userID, string subjectHeader, string bodyContent, string nameValuePairs)
        {
            string ASPRequestPage = "fn_emailtouser.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&subject=" + HttpUtility.UrlEncode(subjectHeader);
            PostData = PostData + "&body=" + HttpUtility.UrlEncode(bodyContent);
            PostData = PostData + "&namevaluepairs=" + HttpUtility.UrlEncode(nameValuePairs);
            PostData = PostData + "&userid=" + Convert.ToString(userID);
            ASPRequest(ASPRequestPage, PostData);
        }

        /// <summary>
        /// Attempts to update the specified users email address and/or password
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="emailAddress"></param>
        /// <param name="userPassword"></param>
        public void UpdateUserProfile(int userID, string emailAddress, string userPassword)
        {
            string ASPRequestPage = "fn_updateuserprofile.asp";
            // This request carries no applicationid, unlike the other calls.
            string PostData = "userid=" + Convert.ToString(userID);
            PostData = PostData + "&email=" + HttpUtility.UrlEncode(emailAddress);
            PostData = PostData + "&password=" + HttpUtility.UrlEncode(userPassword);
            ASPRequest(ASPRequestPage, PostData);
        }

        /// <summary>
        /// Tells BlueprintCentral to Logout
        /// </summary>
        /// <param name="userID"></param>
        public void Logout(int applicationID, int userID)
        {
            string ASPRequestPage = "fn_logout.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            // The user id is posted under the name userprofileid here, while other calls use
            // userid.
            PostData = PostData + "&userprofileid=" + Convert.ToString(userID);
            ASPRequest(ASPRequestPage, PostData);
        }

        /// <summary>
        /// Calls BlueprintCentral to add a new system log entry.
        /// </summary>
        /// <param name="logEntry"></param>
        public void SystemLog(int applicationID, string logEntry, int userID)
        {
            string ASPRequestPage = "fn_log.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&entry=" + HttpUtility.UrlEncode(logEntry);
            PostData = PostData + "&userid=" + Convert.ToString(userID);
            ASPRequest(ASPRequestPage, PostData);
        }

        /// <summary>
        /// Password Reminder is called by the caller of the authentication manager to
        /// tell BlueprintCentral to email a user's password to that user.
        /// </summary>
        /// <param name="emailAddress"></param>
        public void PasswordReminder(int applicationID, string emailAddress)
        {
            string ASPRequestPage = "fn_passwordreminder.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&email=" + HttpUtility.UrlEncode(emailAddress);
            ASPRequest(ASPRequestPage, PostData); 
        }

        /// <summary>
        /// Registers the specified user for this application
        /// </summary>
        /// <param name="registerEmail"></param>
        /// <param name="registerFirstName"></param>
        /// <param name="registerLastName"></param>
        public void RegisterUser(int applicationID, string registerEmail, string registerFirstName, string registerLastName)
        {
            string ASPRequestPage = "fn_register.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&email=" + HttpUtility.UrlEncode(registerEmail);
            PostData = PostData + "&firstname=" + HttpUtility.UrlEncode(registerFirstName);
            PostData = PostData + "&lastname=" + HttpUtility.UrlEncode(registerLastName);
            ASPRequest(ASPRequestPage, PostData); 
        }

        /// <summary>
        /// Authenticates the user and passes back an authenticated user object
        /// </summary>
        /// <param name="loginEmail"></param>
        /// <param name="loginPassword"></param>
        /// <param name="loginGUID"></param>
        /// <param name="authenticatedUser"></param>
        public void AuthenticateUser(int applicationID, string loginEmail, string loginPassword, string loginGUID, out AuthenticatedUser authenticatedUser)
        {
            AuthenticatedUser dummyUser = new AuthenticatedUser();
            // After UrlEncode the body holds only ASCII characters, so ASCII encoding loses
            // nothing and the byte count matches ContentLength.
            ASCIIEncoding encoding = new ASCIIEncoding();
            string ASPRequestPage = "fn_authenticate.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&email=" + HttpUtility.UrlEncode(loginEmail);
            PostData = PostData + "&password=" + HttpUtility.UrlEncode(loginPassword);
            PostData = PostData + "&guid=" + HttpUtility.UrlEncode(loginGUID);
            byte[] Data = encoding.GetBytes(PostData);
            HttpWebRequest myRequest = WebRequest.Create(rootURL + ASPRequestPage) as HttpWebRequest;
            myRequest.Method = "POST";
            myRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be set before GetRequestStream and must equal the number of bytes
            // written.
            myRequest.ContentLength = Data.Length;
            // The request body is written outside the try, so a failure to connect or send
            // propagates to the caller. Only errors while getting or reading the response are
            // swallowed below.
            Stream newStream = myRequest.GetRequestStream();
            newStream.Write(Data, 0, Data.Length);
            newStream.Close();
            try
            {
                using HttpWebResponse retResponse = myRequest.GetResponse() as HttpWebResponse;
                // Fields are read only when BC-ERROR equals exactly "*,". Any other value leaves
                // every field at its default.
                if (retResponse.GetResponseHeader("BC-ERROR") == "*,")
                {
                    dummyUser.UserProfileID = Convert.ToInt32(retResponse.GetResponseHeader("BC-USER-PROFILEID"));
                    dummyUser.FirstName = retResponse.GetResponseHeader("BC-USER-FIRSTNAME");
                    dummyUser.LastName = retResponse.GetResponseHeader("BC-USER-LASTNAME");
                    dummyUser.EmailAddress = retResponse.GetResponseHeader("BC-USER-EMAIL");
                    // Anything other than exactly "0" counts as admin here, including an empty
                    // header. The XML constructor requires "1" instead, so the two login paths can
                    // disagree on the same server value.
                    dummyUser.IsAdmin = (retResponse.GetResponseHeader("BC-USER-ADMIN") == "0" ? false : true);
                    // Parsed with the en-US culture so the order of month and day in the header
                    // does not depend on the server's current culture.
                    dummyUser.LastLoggedInDate = Convert.ToDateTime(retResponse.GetResponseHeader("BC-USER-LASTLOGIN"),new CultureInfo("en-US"));
                    // The GUID is assigned last. If an earlier conversion throws (profile id or
                    // date), the GUID stays empty and the manager treats the login as failed
                    // instead of accepting a half-filled user.
                    dummyUser.UserGUID = retResponse.GetResponseHeader("BC-USER-GUID");
                }
                authenticatedUser = dummyUser;
            }
            catch (Exception)
            {
                authenticatedUser = dummyUser;
            }
        }

        /// <summary>
        /// Authenticates the user with an xml result and passes back an authenticated user object
        /// </summary>
        /// <param name="loginEmail"></param>
        /// <param name="loginPassword"></param>
        /// <param name="authenticatedUser"></param>
        public void AuthenticateUserKWB(int applicationID, string loginEmail, string loginPassword, out AuthenticatedUser authenticatedUser)
        {
            AuthenticatedUser dummyUser = new AuthenticatedUser();
            ASCIIEncoding encoding = new ASCIIEncoding();
            string ASPRequestPage = "fn_authenticate.asp";
            string PostData = "applicationid=" + Convert.ToString(applicationID);
            PostData = PostData + "&email=" + HttpUtility.UrlEncode(loginEmail);
            PostData = PostData + "&password=" + HttpUtility.UrlEncode(loginPassword);
            // No GUID is sent on this path. The server is asked for an XML body, which the string
            // constructor of AuthenticatedUser parses.
            PostData += "&resultformat=xml";
            byte[] Data = encoding.GetBytes(PostData);
            HttpWebRequest myRequest = WebRequest.Create(rootURL + ASPRequestPage) as HttpWebRequest;
            myRequest.Method = "POST";
            myRequest.ContentType = "application/x-www-form-urlencoded";
            myRequest.ContentLength = Data.Length;
            Stream newStream = myRequest.GetRequestStream();
            newStream.Write(Data, 0, Data.Length);
            newStream.Close();
            string xmlResult = String.Empty;
            try
            {
                using (WebResponse retResponse = myRequest.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(retResponse.GetResponseStream()))
                    {
                        xmlResult = sr.ReadToEnd();
                        // The body is fully read before this point; any exception from Abort is
                        // ignored.
                        if (myRequest != null)
                        {
                            try
                            {
                                try
                                {
                                    myRequest.Abort();
                                }
                                catch (Exception)
                                { }
                            }
                            finally
                            {
                                myRequest = null;
                            }
                        }
                    }
                }
                // The XML constructor swallows its own parse errors, so a malformed body yields a
                // partly or wholly default user rather than an exception.
                dummyUser = new AuthenticatedUser(xmlResult.Trim());
                authenticatedUser = dummyUser;
            }
            catch (Exception)
            {
                // A failed response or read returns the default user, whose GUID is empty.
                authenticatedUser = dummyUser;
            }
        }

        /// <summary>
        /// Invokes an ASPRequest
        /// </summary>
        /// <param name="aspPage"></param>
        /// <param name="postData"></param>
        private void ASPRequest(string aspPage, string postData)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] Data = encoding.GetBytes(postData);
            HttpWebRequest myRequest = WebRequest.Create(rootURL + aspPage) as HttpWebRequest;
            myRequest.Method = "POST";
            myRequest.ContentType = "application/x-www-form-urlencoded";
            myRequest.ContentLength = Data.Length;
            Stream newStream = myRequest.GetRequestStream();
            newStream.Write(Data, 0, Data.Length);
            newStream.Close();
            // The response is closed at once to release the connection; its body is ignored.
            // GetResponse throws WebException for an error status, and that exception turns a
            // server failure into a false return in AuthenticationManager.
            myRequest.GetResponse().Close();
        }
    }
}
