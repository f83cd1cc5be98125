/*
 * Integration tests that drive AuthenticationManager and AuthenticationData against the server
 * held by AuthServerFixture, which xUnit shares across every test in this class. Most tests
 * register their own address, read the mailed password from the server's output through WaitFor,
 * and log in with it. They then assert on the returned user fields or wait for a further output
 * line from the server. The last three tests check the failure paths: a false return, an empty
 * GUID and the manager's ErrorMessage.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace BlueprintCentral.Authentication.Tests
{
    /// <summary>
    /// Each operation of the library against the stand-in service, through the settings of App.config as a caller has them
    /// </summary>
    public class AuthenticationManagerTests : IClassFixture<AuthServerFixture>
    {
        /// <summary>
        /// Must match the application the parameterless AuthenticationManager is configured with,
        /// because the log and webmaster tests wait for "application 7" in the server output.
        /// </summary>
        private const int ApplicationID = 7;
        /// <summary>
        /// One server instance serves the whole class, so each test registers a different address
        /// to avoid clashing with accounts made by other tests.
        /// </summary>
        private AuthServerFixture server;

        public AuthenticationManagerTests(AuthServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Registers the user and returns the password the service mailed
        /// </summary>
        private string Register(string email)
        {
            Assert.True(new AuthenticationManager().RegisterUser(email, "Ann", "Lee"));
            return server.WaitFor("^mail to " + Regex.Escape(email) + @": Registration \| Your password is (\S+)$").Groups[1].Value;
        }

        private AuthenticatedUser Login(string email, string password)
        {
            AuthenticatedUser user;
            // A failed login stops the test here, so callers always receive a user from a
            // successful authentication.
            Assert.True(new AuthenticationManager().AuthenticateUser(email, password, String.Empty, out user));
            return user;
        }

        [Fact]
        public void RegisterUserMailsThePassword()
        {
            Assert.NotEmpty(Register("register@example.com"));
        }

        [Fact]
        public void AuthenticateUserByPasswordThenByGUIDOfThatApplication()
        {
            AuthenticatedUser user = Login("login@example.com", Register("login@example.com"));
            Assert.True(user.UserProfileID > 0);
            Assert.Equal("Ann", user.FirstName);
            Assert.Equal("Lee", user.LastName);
            Assert.Equal("login@example.com", user.EmailAddress);
            Assert.False(user.IsAdmin);
            AuthenticatedUser again;
            AuthenticationManager manager = new AuthenticationManager();
            // This overload authenticates by the GUID from the password login. The GUID is
            // accepted for application 7 and refused for application 8, which shows it is bound to
            // the application it was issued for.
            Assert.True(manager.AuthenticateUser(ApplicationID, String.Empty, String.Empty, user.UserGUID, out again));
            Assert.Equal(user.UserProfileID, again.UserProfileID);
            Assert.False(manager.AuthenticateUser(ApplicationID + 1, String.Empty, String.Empty, user.UserGUID, out again));
        }

        [Fact]
        public void AuthenticateUserKWBReadsTheXmlResult()
        {
            string password = Register("xml@example.com");
            AuthenticatedUser user;
            // The return value is ignored; the test checks only that the XML result filled the out
            // user. A freshly registered user is expected to have access level 1.
            new AuthenticationData().AuthenticateUserKWB(ApplicationID, "xml@example.com", password, out user);
            Assert.NotEqual(String.Empty, user.UserGUID);
            Assert.Equal(1, user.UserAccessLevel);
            Assert.True(user.UserProfileID > 0);
            Assert.Equal("xml@example.com", user.EmailAddress);
            Assert.Equal("Lee", user.LastName);
        }

        [Fact]
        public void PasswordReminderMailsThePassword()
        {
            string password = Register("reminder@example.com");
            Assert.True(new AuthenticationManager().PasswordReminder("reminder@example.com"));
            server.WaitFor(@"^mail to reminder@example\.com: Password reminder \| Your password is " + password + "$");
        }

        [Fact]
        public void UpdateUserProfileChangesEmailAndPassword()
        {
            AuthenticatedUser user = Login("old@example.com", Register("old@example.com"));
            // Both the address and the password change in one call, and logging in with the new
            // pair must return the same profile ID.
            Assert.True(new AuthenticationManager().UpdateUserProfile(user.UserProfileID, "new@example.com", "s3cret"));
            Assert.Equal(user.UserProfileID, Login("new@example.com", "s3cret").UserProfileID);
        }

        [Fact]
        public void LogoutEndsTheLogin()
        {
            AuthenticatedUser user = Login("logout@example.com", Register("logout@example.com"));
            AuthenticationManager manager = new AuthenticationManager();
            Assert.True(manager.Logout(user.UserProfileID));
            AuthenticatedUser again;
            // After Logout the GUID from that login no longer authenticates, here through the
            // overload that takes no application ID.
            Assert.False(manager.AuthenticateUser(String.Empty, String.Empty, user.UserGUID, out again));
        }

        [Fact]
        public void SystemLogAddsTheEntry()
        {
            Assert.True(new AuthenticationManager().SystemLog("backup done", 3));
            server.WaitFor(@"^log \(application 7, user 3\): backup done$");
        }

        [Fact]
        public void SendEmailToWebmasterSendsTheMail()
        {
            Assert.True(new AuthenticationManager().SendEmailToWebmaster("Disk full", "on the web server"));
            server.WaitFor(@"^mail to webmaster of application 7: Disk full \| on the web server$");
        }

        [Fact]
        public void SendEmailToUserReplacesTheNameValuePairs()
        {
            AuthenticatedUser user = Login("pairs@example.com", Register("pairs@example.com"));
            // Placeholders are numbered by the pairs' order in the query-style string. $nvp:0
            // takes the value of name=Ann, giving "Ann", and $nvp:1 takes code=42, giving "42".
            Assert.True(new AuthenticationManager().SendEmailToUser(user.UserProfileID, "Hello $nvp:0", "Your code is $nvp:1", "name=Ann&code=42"));
            server.WaitFor(@"^mail to pairs@example\.com: Hello Ann \| Your code is 42$");
        }

        [Fact]
        public void WrongPasswordGivesFalseAndAnEmptyGUID()
        {
            Register("wrong@example.com");
            AuthenticatedUser user;
            Assert.False(new AuthenticationManager().AuthenticateUser("wrong@example.com", "wrong", String.Empty, out user));
            // Even on failure the out user is set, carrying an empty GUID, so callers can read it
            // without a null check.
            Assert.Equal(String.Empty, user.UserGUID);
        }

        [Fact]
        public void RefusedRequestGivesFalseWithErrorMessage()
        {
            Register("twice@example.com");
            AuthenticationManager manager = new AuthenticationManager();
            Assert.False(manager.RegisterUser("twice@example.com", "Ann", "Lee"));
            // StartsWith allows the message to carry detail after the fixed prefix when the server
            // refuses the duplicate registration.
            Assert.StartsWith("failed to register user!", manager.ErrorMessage);
        }

        [Fact]
        public void UnreachableRootURLGivesFalseWithErrorMessage()
        {
            // Nothing listens on port 1 of the loopback address, so every call fails to connect.
            // That failure gives exactly the fixed message, and a login attempt still returns a
            // user with an empty GUID.
            AuthenticationManager manager = new AuthenticationManager(ApplicationID, "http://127.0.0.1:1/");
            Assert.False(manager.SystemLog("backup done", 3));
            Assert.Equal("failed to add to system log!", manager.ErrorMessage);
            AuthenticatedUser user;
            Assert.False(manager.AuthenticateUser("login@example.com", "password", String.Empty, out user));
            Assert.Equal(String.Empty, user.UserGUID);
        }
    }
}
