/*
 * Tests the sign-in window's jobs through its private handlers and the account types behind them.
 * Each test first sets up the brand in the constructor. Call and Field reach the form's non-public
 * methods and fields, and Call blocks on any Task they return, so each step finishes before the
 * next assertion. Saved login data and runtime authorization are cleared before or after the tests
 * that depend on them, because both persist between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudService;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The sign-in window's jobs behind the brand check: a phone/password sign-in driven through the
    /// form's own handlers against the sign-in stand-in, ending at the membership check (which the
    /// stand-in always refuses); the local administrator provisioning; the account store's
    /// self-tests; the phone-number rules.
    /// </summary>
    public sealed class LoginTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so brand setup runs before every test.
        /// </summary>
        public LoginTests()
        {
            TestBrand.Ensure();
        }

        /// <summary>
        /// Invokes a non-public instance method by name. When it returns a Task, the call blocks
        /// until that task finishes, so its exceptions are rethrown here; the Task itself is
        /// returned.
        /// </summary>
        private static object Call(object target, string name, params object[] arguments)
        {
            object result = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
            var task = result as Task;
            if (task != null) task.GetAwaiter().GetResult();
            return result;
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        [Fact]
        public void PhoneSignInOnANewComputerVerifiesBySmsAndStopsAtTheRefusingMembershipCheck()
        {
            const string phone = "13912345678";
            // Deleting the saved login folder makes this computer new to the phone, and clearing
            // the runtime authorization drops any session left by earlier tests.
            string login = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TestVendor", "TestProduct", "Login");
            if (Directory.Exists(login)) Directory.Delete(login, true);
            DorberelRuntimeAuthorization.Clear();
            using (var form = new DorberelLoginForm())
            {
                // Creating the form installs the Windows Forms synchronization context on this
                // thread. Clearing it lets awaits inside the handlers resume on the thread pool
                // instead of waiting on a message loop that the blocking Call would hold up.
                SynchronizationContext.SetSynchronizationContext(null);
                bool handedOff = false;
                form.AuthenticationSucceeded += (sender, e) => handedOff = true;

                Call(form, "HandleLoginAsync", new Dictionary<string, object> { { "type", "login" }, { "account", phone }, { "password", "SafePass123!" }, { "remember", false } });
                // No credential on this computer: the form asks for the phone's SMS code.
                Assert.Equal(phone, Field<string>(form, "pendingCloudLoginPhone"));
                Assert.NotNull(Field<DorberelNewDeviceLogin>(form, "pendingNewDeviceLogin"));

                // Sending the code makes the sign-in service issue one, which the test reads back
                // by phone and purpose.
                Call(form, "SendLoginVerificationCodeAsync");
                string code = Routes.IssuedSmsCode(phone, "LOGIN");
                Assert.NotNull(code);

                Call(form, "FinishCloudLogin", new Dictionary<string, object> { { "type", "completeCloudLogin" }, { "verificationCode", code } });
                // The stand-in accepted the code: the session is saved and this computer now holds the
                // password typed, and the form went on to the membership check...
                Assert.Null(Routes.IssuedSmsCode(phone, "LOGIN"));
                Assert.Equal(string.Empty, Field<string>(form, "pendingCloudLoginPhone"));
                Assert.True(new DorberelLocalAccountStore().Verify(phone, "SafePass123!", false).Success);
                DorberelCloudSession session;
                string message;
                Assert.True(new DorberelCloudSessionStore().TryLoad(out session, out message), message);
                Assert.True(DorberelPhoneIdentity.Matches(phone, session.Phone));
                // ...which refused: no runtime session, no hand-off to the main window.
                Assert.False(DorberelRuntimeAuthorization.IsAuthenticated);
                Assert.False(DorberelRuntimeAuthorization.IsValid);
                Assert.False(handedOff);
                // Asking for membership directly gives the same refusal code the form ran into.
                LicenseActivationResult membership = new LicenseActivationClient("1.0").GetMembershipAsync().GetAwaiter().GetResult();
                Assert.False(membership.Success);
                Assert.Equal("MEMBERSHIP_REQUIRED", membership.ErrorCode);

                // A second sign-in on this computer passes the local password and the saved
                // session, and is refused at the same check.
                Call(form, "HandleLoginAsync", new Dictionary<string, object> { { "type", "login" }, { "account", phone }, { "password", "SafePass123!" }, { "remember", false } });
                // The second sign-in needs no SMS step, so no pending phone is set.
                Assert.Equal(string.Empty, Field<string>(form, "pendingCloudLoginPhone"));
                Assert.False(DorberelRuntimeAuthorization.IsAuthenticated);
                Assert.False(handedOff);
            }
        }

        [Fact]
        public void ResolvesStartedTogetherAfterAnSmsSignInAllPassOnTheOneTimeRefreshToken()
        {
            const string phone = "13612345678";
            var auth = new DorberelCloudAuthClient("1.0");
            try
            {
                // Signs in by SMS code directly through the client, without the form.
                Assert.True(auth.RequestLoginCodeAsync(phone).GetAwaiter().GetResult().Success);
                Assert.True(auth.LoginAsync(phone, Routes.IssuedSmsCode(phone, "LOGIN")).GetAwaiter().GetResult().Success);
                // The sign-in leaves no access token: three links resolved together, as the one-cut
                // page starts them, each need one, and the stand-in takes each refresh token once.
                var resolver = new DorberelOneCutVideoResolver();
                string[] works = { "7312345678901234561", "7312345678901234562", "7312345678901234563" };
                // Each resolve starts at once on its own pool thread. Task.WhenAll returns results
                // in input order, so the work ids must match the array exactly.
                OneCutResolvedVideo[] videos = Task.WhenAll(works.Select(work => Task.Run(() => resolver.ResolveAsync(
                    OneCutInputPolicy.Parse("https://www.douyin.com/video/" + work, 500).Candidates.Single(), CancellationToken.None)))).GetAwaiter().GetResult();
                Assert.Equal(works, videos.Select(video => video.WorkId));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so the session saved for this phone
                // does not reach other tests.
                new DorberelCloudSessionStore().ClearIfAccount(phone);
                DorberelRuntimeAuthorization.Clear();
            }
        }

        [Fact]
        public void AHandOffIsNotHeldBackByTheEmptyEmailGate()
        {
            using (var form = new DorberelLoginForm())
            {
                SynchronizationContext.SetSynchronizationContext(null);
                bool handedOff = false;
                form.AuthenticationSucceeded += (sender, e) => handedOff = true;
                // A fresh form has no email on record. CompleteAuthentication must still raise the
                // event and mark the switch to the main window as under way.
                Call(form, "CompleteAuthentication");
                Assert.True(handedOff);
                Assert.True(Field<bool>(form, "applicationTransitionInProgress"));
            }
        }

        [Fact]
        public void ALocalAdministratorIsProvisionedAndItsGrantAuthorisedAgain()
        {
            string root = Path.Combine(Path.GetTempPath(), "login-admin-" + Guid.NewGuid().ToString("N"));
            try
            {
                var store = new DorberelLocalAccountStore(root);
                // A short password is refused, a valid one provisions the first administrator, and
                // a second administrator is then refused.
                Assert.False(store.ProvisionAdministrator("dorberel-admin", "short").Success);
                DorberelAccountOperationResult provisioned = store.ProvisionAdministrator("dorberel-admin", "AdminSafe123!");
                Assert.True(provisioned.Success, provisioned.Message);
                Assert.True(provisioned.IsAdministrator);
                Assert.False(store.ProvisionAdministrator("second-admin", "AdminSafe123!").Success);
                // The name lookup ignores case, and a wrong password fails verification.
                Assert.True(store.IsExistingAdministrator("DORBEREL-ADMIN"));
                Assert.True(store.Verify("dorberel-admin", "AdminSafe123!", false).IsAdministrator);
                Assert.False(store.Verify("dorberel-admin", "WrongPass123!", false).Success);

                // The grant is bound to this Windows user; a record without it no longer signs in
                // until the authorise helper binds it again.
                string path = Path.Combine(root, "account-v1.json");
                // The regex blanks only the grant value in the stored JSON and leaves the rest of
                // the record intact.
                File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(path), "\"ProtectedAdministratorGrant\":\"[^\"]*\"", "\"ProtectedAdministratorGrant\":\"\""));
                Assert.False(store.Verify("dorberel-admin", "AdminSafe123!", false).Success);
                // Authorising a name with no record fails; authorising the existing name binds the
                // grant again and restores administrator sign-in.
                Assert.False(store.AuthorizeExistingAdministrator("someone-else").Success);
                DorberelAccountOperationResult authorised = store.AuthorizeExistingAdministrator("dorberel-admin");
                Assert.True(authorised.Success, authorised.Message);
                Assert.True(store.Verify("dorberel-admin", "AdminSafe123!", false).IsAdministrator);
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        [Fact]
        public void TheAccountStoreSelfTestsPass()
        {
            // The finally block clears any runtime authorization the self-tests leave behind.
            try { Assert.StartsWith("PASS dorberel-login", DorberelLocalAccountStore.RunSelfTests()); }
            finally { DorberelRuntimeAuthorization.Clear(); }
        }

        [Fact]
        public void PhoneNumbersAreMainlandMobilesInAnyOfTheirWrittenForms()
        {
            // Accepted forms are bare, +86, 0086, "86 " with a space, and dashes with surrounding
            // spaces; each reduces to the bare 11 digits.
            foreach (string written in new[] { "13800138000", "+8613800138000", "008613800138000", "86 13800138000", " 138-0013-8000 " })
                Assert.Equal("13800138000", DorberelPhoneIdentity.ToMainlandNumber(written));
            // Refused forms are a number starting with 12, one digit short or one too many, a
            // non-86 prefix, letters, empty, null and path text; each gives an empty string.
            foreach (string invalid in new[] { "12800138000", "1380013800", "138001380000", "+8512800138000", "abc", "", null, "../../13800138000" })
                Assert.Equal(string.Empty, DorberelPhoneIdentity.ToMainlandNumber(invalid));
            Assert.True(DorberelPhoneIdentity.Matches("13800138000", "+86 13800138000"));
            Assert.False(DorberelPhoneIdentity.Matches("13800138000", "13900139000"));
            // Two empty numbers do not match.
            Assert.False(DorberelPhoneIdentity.Matches("", ""));
            // Canonicalize reduces a phone number to its bare form and only trims any other name.
            Assert.Equal("13800138000", DorberelPhoneIdentity.Canonicalize("+8613800138000"));
            Assert.Equal("dorberel-admin", DorberelPhoneIdentity.Canonicalize(" dorberel-admin "));
        }
    }
}
