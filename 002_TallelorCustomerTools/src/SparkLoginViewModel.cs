/*
 * Runs the Spark sign-in screen. It reads saved connection settings from a JSON file and, when a
 * remembered encrypted refresh token exists, tries a silent login in the constructor; otherwise it
 * logs in on a worker thread with the name and password the user typed. After any successful login
 * it fetches the account to fill the name and email fields and calls the parent's LogIn. Password
 * change, account-info edits and sign-up go through the same view model, and the first two call
 * AttemptLoginInternal again before touching the account. The shared settings object is changed by
 * the constructor, the logins and LogoutCompleted, and each writes it back to disk.
 */
using Tallelor.CustomerTools.Spark;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;
using Tallelor.Utility;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;

namespace Tallelor.CustomerTools
{
    class SparkLoginViewModel : ChildViewModelBase<MainViewModel>
    {
        /// <summary>
        /// Loaded in the constructor before anything else. LoadSettings replaces any read or parse
        /// exception with a default instance.
        /// </summary>
        SparkSettings settings;
        /// <summary>
        /// Only SetDebugValues sets this to true, and the property has no setter, so it stays false
        /// unless DEBUG is defined.
        /// </summary>
        bool isAdvanced = false;
        string loginName;
        string companyName;
        /// <summary>
        /// Passwords are held as SecureString. The public string properties convert on set and
        /// return an empty string on get, so bindings can write a password but never read it back.
        /// </summary>
        SecureString? password;
        bool rememberMe;
        bool isLoggingIn;
        SecureString? oldPassword;
        SecureString? newPassword;
        SecureString? newPasswordConfirmed;
        /// <summary>
        /// Server addresses offered to the view, filled by SetReleaseValues or SetDebugValues
        /// depending on which build symbol is defined.
        /// </summary>
        List<String> sparkList = new();
        String firstName;
        String lastName;
        String emailAddress;


        public bool IsAdvanced
        {
            get
            {
                return isAdvanced;
            }
        }

        public string FirstName
        {
            get
            {
                return firstName;
            }
            set
            {
                firstName = value;
                OnPropertyChanged("FirstName");
            }
        }

        public string LastName
        {
            get
            {
                return lastName;
            }
            set
            {
                lastName = value;
                OnPropertyChanged("LastName");
            }
        }

        public string EmailAddress
        {
            get
            {
                return emailAddress;
            }
            set
            {
                emailAddress = value;
                OnPropertyChanged("EmailAddress");
            }
        }

        public string CompanyName
        {
            get
            {
                return companyName;
            }
            set
            {
                companyName = value;
                OnPropertyChanged("CompanyName");
            }
        }

        public string LoginName
        {
            get
            {
                return loginName;
            }
            set
            {
                loginName = value;
                OnPropertyChanged("LoginName");
            }
        }

        public string Password
        {
            private get
            {
                return "";
            }
            set
            {
                password = SecureLocalStrings.ToSecureString(value ?? "");
                OnPropertyChanged("Password");
            }
        }

        public bool IsLoggingIn
        {
            get
            {
                return isLoggingIn;
            }
            set
            {
                isLoggingIn = value;
                OnPropertyChanged("IsLoggingIn");
            }
        }

        public bool RememberMe
        {
            get
            {
                return rememberMe;
            }
            set
            {
                rememberMe = value;
                OnPropertyChanged("RememberMe");
            }
        }

        /// <summary>
        /// Writes straight into settings, so the chosen server is persisted by the next
        /// SaveSettings call. It is also the URL every login and reset call uses.
        /// </summary>
        public string SparkUrl
        {
            get
            {
                return settings.Url;
            }
            set
            {
                settings.Url = value;
                OnPropertyChanged("SparkUrl");
            }
        }

        public List<string> SparkUrlList
        {
            get
            {
                return sparkList;
            }
        }

        public string PasswordOld
        {
            private get
            {
                return "";
            }
            set
            {
                oldPassword = SecureLocalStrings.ToSecureString(value ?? "");
                OnPropertyChanged("PasswordOld");
            }
        }

        public string PasswordNew
        {
            private get
            {
                return "";
            }
            set
            {
                newPassword = SecureLocalStrings.ToSecureString(value ?? "");
                OnPropertyChanged("PasswordNew");
            }
        }

        public string PasswordNewConfirmed
        {
            private get
            {
                return "";
            }
            set
            {
                newPasswordConfirmed = SecureLocalStrings.ToSecureString(value ?? "");
                OnPropertyChanged("PasswordNewConfirmed");
            }
        }

        public SparkLoginViewModel(MainViewModel parentViewModel) : base(parentViewModel)
        {
            // Must run first: the SparkUrl setter called from SetReleaseValues writes into
            // settings.
            settings = LoadSettings();

            // Both calls carry Conditional attributes and are dropped unless their symbol is
            // defined. A RELEASE build gets one server, and SparkUrl is set to it. A DEBUG build
            // gets five servers and advanced mode, but keeps the Url from the file.
            SetReleaseValues();
            SetDebugValues();

            // Silent login needs both the remember flag and a stored token. The token is decrypted
            // and turned back into a plain string because the AuthorizationDTO carries it as text.
            if (settings.RememberMe && !String.IsNullOrEmpty(settings.RefreshToken))
            {
                RememberMe = true;
                LoginName = settings.LoginName;
                var auth = new AuthorizationDTO() { Refresh = SecureLocalStrings.ToInsecureString(StringEncryption.DecryptString(settings.RefreshToken)) };

                try
                {
                    // LogoutCompleted is passed as the logout callback. The returned DTO has a new
                    // refresh token, which replaces the stored one just below.
                    auth = SparkTeamClient.SharedSparkClient.LoginWithRefreshToken(settings.Url, auth, LogoutCompleted);

                    //update our cached login refresh token
                    settings.RefreshToken =
                        StringEncryption.EncryptString(SecureLocalStrings.ToSecureString(auth.Refresh));
                    SaveSettings(settings);

                    var myAccount = SparkTeamClient.SharedSparkClient.GetAccount();

                    LastName = myAccount.LastName;
                    FirstName = myAccount.FirstName;
                    EmailAddress = myAccount.Email;

                    // Reached only if the refresh login, the save and GetAccount all succeed. Any
                    // exception goes to the catch, which clears the token, leaves the user on the
                    // login form and never calls LogIn.
                    parentViewModel.LogIn();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);

                    //something wrong with the token, so erase it
                    settings.RefreshToken = String.Empty;
                    // SaveSettings is not wrapped here, so a file write error in this catch
                    // escapes the constructor.
                    SaveSettings(settings);

                }
            }
        }

        [Conditional("RELEASE")]
        void SetReleaseValues()
        {
            sparkList.Add("cloud-prod.example");

            // The list holds one entry in this build, so FirstOrDefault picks that server.
            SparkUrl = SparkUrlList.FirstOrDefault();
        }

        [Conditional("DEBUG")]
        void SetDebugValues()
        {
            sparkList.Add("cloud-prod.example");
            sparkList.Add("cloud-dev.example");
            sparkList.Add("portal-prod.example");
            sparkList.Add("portal-dev.example");
            sparkList.Add("localhost:44395");

            isAdvanced = true;
        }
       
        /// <summary>
        /// Any exception, such as a missing file on first run or malformed JSON, produces a default
        /// instance: RememberMe false and all strings null.
        /// </summary>
        SparkSettings LoadSettings()
        {
            try
            {
                return JsonUtility.Deserialize<SparkSettings>(File.ReadAllText(ConnectionFilePath()));
            }
            catch (Exception e)
            {
                return new();
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current object. I/O exceptions propagate to the caller.
        /// </summary>
        void SaveSettings(SparkSettings settings)
        {
            File.WriteAllText(ConnectionFilePath(), JsonUtility.Serialize(settings));
        }


        string ConnectionFilePath()
        {
            return CustomerToolPaths.GetSettingsPath(@"SparkInfo.json");
        }

        /// <summary>
        /// Runs AttemptLoginInternal off the UI thread. IsLoggingIn is set from the worker, while
        /// the continuation goes back to the UI thread to call LogIn or show an error and then
        /// clear IsLoggingIn. An empty string means success. On failure the dialog shows fixed
        /// text, not the exception message.
        /// </summary>
        internal void LoginToSpark()
        {
            Task.Run(() =>
            {
                IsLoggingIn = true;
                return AttemptLoginInternal();
            })
            .ContinueWith((result) =>
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (result.Result == "")
                    {
                        ParentViewModel.LogIn();
                    }
                    else
                    {
                        ParentViewModel.Dialog.ShowDialog("Login Error", "Unable to Login to Spark.  \r\n\r\nPlease check your 'User Name' and 'Password'.  Your login information should match your Spark 'User Name' and 'Password'.", "Ok");
                    }

                    IsLoggingIn = false;
                });
            });

        }

        /// <summary>
        /// Returns "" on success or the exception message on failure. LoginToSpark, ChangePassword
        /// and ChangeInfo all rely on this convention. As side effects it saves the remember choice
        /// and overwrites FirstName, LastName and EmailAddress with the server's values.
        /// </summary>
        internal string AttemptLoginInternal()
        {
            try
            {
                var token = SparkTeamClient.SharedSparkClient.LoginToSpark(settings.Url,
                        SparkEndPointType.DataServices, SecurityGroopType.None, LoginName, password,
                        LogoutCompleted);

                // The remember choice and token are written before GetAccount. If GetAccount then
                // throws, the settings are already saved even though the method returns the error
                // message.
                settings.RememberMe = rememberMe;

                if (rememberMe)
                {
                    settings.LoginName = loginName;
                    settings.RefreshToken =
                        StringEncryption.EncryptString(SecureLocalStrings.ToSecureString(token.Refresh));
                }
                else
                {
                    // Without remember, any previously stored login and token are wiped, so the
                    // next start does not log in silently.
                    settings.LoginName = String.Empty;
                    settings.RefreshToken = String.Empty;
                }

                SaveSettings(settings);
                var myAccount = SparkTeamClient.SharedSparkClient.GetAccount();

                LastName = myAccount.LastName;
                FirstName = myAccount.FirstName;
                EmailAddress = myAccount.Email;

                return "";
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return e.Message;
            }
        }

        /// <summary>
        /// The three checks run on the calling thread before any network call. An empty or
        /// mismatched entry shows a dialog and returns without starting the worker.
        /// </summary>
        internal void ChangePassword()
        {
            if (string.IsNullOrEmpty(SecureLocalStrings.ToInsecureString(oldPassword)) ||
                string.IsNullOrEmpty(SecureLocalStrings.ToInsecureString(newPassword)) ||
                string.IsNullOrEmpty(SecureLocalStrings.ToInsecureString(newPasswordConfirmed)))
            {
                ParentViewModel.Dialog.ShowDialog("Change Password", "Password must not be empty.", "Ok");
                return;
            }

            if (!SecureLocalStrings.ToInsecureString(newPassword).Equals(SecureLocalStrings.ToInsecureString(newPasswordConfirmed)))
            {
                ParentViewModel.Dialog.ShowDialog("Change Password", "New passwords do not match.", "Ok");
                return;
            }

            // Checks the old password by logging in with it, then sets NewPassword and the
            // UpdatePassword flag on the account. It logs in again with the new password, so a
            // remembered refresh token comes from the new credentials. The password field ends
            // holding the old or the new password, depending on how far this got.
            Task.Run(() =>
            {
                try
                {
                    password = oldPassword;
                    var result = AttemptLoginInternal();

                    if (result.Equals(""))
                    {
                        var myAccount = SparkTeamClient.SharedSparkClient.GetAccount();
                        myAccount.NewPassword = SecureLocalStrings.ToInsecureString(newPassword);
                        myAccount.UpdatePassword = true;
                        SparkTeamClient.SharedSparkClient.UpdateAccount(myAccount);

                        password = newPassword;
                        return AttemptLoginInternal();
                    }
                    else
                    {
                        // Every failure of the first login, not only a wrong password, is reported
                        // with this text.
                        return "Current Password Not Correct";
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            })
            .ContinueWith((result) =>
            {
                String resultString;
                if (result.Result == "")
                {
                    resultString = "Password for Spark Account " + LoginName + " was changed successfuly";

                    // Replaces the secure strings with empty ones, so another change attempt fails
                    // the empty check until the fields are filled in again.
                    PasswordOld = String.Empty;
                    PasswordNew = String.Empty;
                    PasswordNewConfirmed = String.Empty;

                    // Only LogIn is sent to the UI thread. Clearing the fields and the final
                    // ShowDialog run in the continuation as it is.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ParentViewModel.LogIn();
                    });
                }
                else
                {
                    resultString = "Password change failed with error: " + result.Result;
                }

                ParentViewModel.Dialog.ShowDialog("Change Password", resultString, "Ok");
            });
        }

        /// <summary>
        /// Uses the account client instead of the team client and needs no login. LoginName serves
        /// as the account identifier, and the server used is settings.Url.
        /// </summary>
        internal void ForgotPassword()
        {
            Task.Run(() =>
            {
                try
                {
                    SparkAccountClient.SharedSparkClient.RequestPasswordReset(settings.Url, LoginName);
                     return "";
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            })
            .ContinueWith((result) =>
            {
                String resultString;
                if (result.Result == "")
                {
                    resultString = "Reset password message sent for Spark Account " + LoginName;
                }
                else
                {
                    resultString = "Reset failed with error: " + result.Result;
                }

                ParentViewModel.Dialog.ShowDialog("Forget Password", resultString, "Ok");
            });


        }

        internal void SignUp()
        {
            // Swaps the current popup for the sign-up view, bound to the parent's SparkLogin view
            // model.
            ParentViewModel.Popup.DismissPopup(null);
            ParentViewModel.Popup.ShowPopup(new SparkSignupView() { DataContext = ParentViewModel.SparkLogin });
        }

        /// <summary>
        /// LoginName doubles as both the email and the login of the new account. Validation happens
        /// inside the worker. For example, with LastName empty, the worker shows the "First, Last
        /// and Company Name" dialog and returns "Signup Error". That text matches neither string
        /// below, so the continuation also shows the generic error dialog ending in "Error:Signup
        /// Error".
        /// </summary>
        internal void CompleteSignUp()
        {
            IsLoggingIn=true;
            
            Task.Run(() =>
            {
                try
                {
                    if (String.IsNullOrEmpty(LoginName))
                    {
                        ParentViewModel.Dialog.ShowDialog("Signup Error", "Please enter your email Aaddress", "Ok");
                        return "Signup Error";
                    }

                    if (String.IsNullOrEmpty(FirstName) || String.IsNullOrEmpty(LastName) || String.IsNullOrEmpty(CompanyName))
                    {
                        ParentViewModel.Dialog.ShowDialog("Signup Error", "Please enter your First, Last and Company Name", "Ok");
                        return "Signup Error";
                    }


                    var spark = new SparkAccountDTO
                    {
                        FirstName = FirstName,
                        LastName = LastName,
                        Email = LoginName,
                        Login = LoginName,
                        CompanyName = CompanyName
                    };

                    return SparkAccountClient.SharedSparkClient.RequestNewAccount(SparkUrl, spark);
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            })
            .ContinueWith((result) =>
            {
                IsLoggingIn = false;

                // The outcome is recognized by a substring in the text the server returns. Only on
                // success is the popup replaced, first by a confirmation and then by the login
                // view.
                if (result.Result.Contains("New account request sent successfully"))
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {

                        ParentViewModel.Popup.DismissPopup(null);
                        ParentViewModel.Dialog.ShowDialog("Signup Complete", "In the next few minutes, you should receive an email to confirm your email address. Once this verification is complete, return here to login to OpenPV.", "Ok");

                        ParentViewModel.Popup.ShowPopup(new SparkLoginView() { DataContext = ParentViewModel.SparkLogin });
                    });
                else if (result.Result.Contains("Account already exists"))
                    ParentViewModel.Dialog.ShowDialog("Signup Error", result.Result ?? "", "Ok");
                else
                    ParentViewModel.Dialog.ShowDialog("Signup Error", "An error occured trying to request a new account.  Please verify you have internet access and try again. \r\nError:" + result.Result, "Ok");
            });
        }

        /// <summary>
        /// Replaces whatever popup is open with a fresh login view.
        /// </summary>
        internal void BackToLogin()
        {
            ParentViewModel.Popup.DismissPopup(null);
            ParentViewModel.Popup.ShowPopup(new SparkLoginView() { DataContext = ParentViewModel.SparkLogin });
        }

        /// <summary>
        /// Logs in again to get a fresh session and account before applying the user's edits. The
        /// result text starts with "Success:" or "Error:", and both are shown in a dialog titled
        /// "Update Error".
        /// </summary>
        internal void ChangeInfo()
        {
            Task.Run(() =>
            {
                try
                {
                    // The login below reloads the names from the account, so the edits are kept aside.
                    var (editedFirst, editedLast, editedEmail) = (firstName, lastName, emailAddress);
                    var result = AttemptLoginInternal();
                    (FirstName, LastName, EmailAddress) = (editedFirst, editedLast, editedEmail);

                    if (result.Equals(""))
                    {
                        var myAccount = SparkTeamClient.SharedSparkClient.GetAccount();

                        // Compares the server's current email with the edited one. The
                        // email-change message is returned only when they differ.
                        bool isEmailAddressChanged = (myAccount.Email != emailAddress);

                        myAccount.LastName = lastName;
                        myAccount.FirstName = firstName;
                        myAccount.Email = emailAddress;
                        
                        SparkTeamClient.SharedSparkClient.UpdateAccount(myAccount);

                        return isEmailAddressChanged ? "Success: You should receive an email shortly to confirm your email address change.":"Success: Your information has been updated.";
                    }
                    else
                    {
                        return "Error: An error occurred updating your information.";

                    }
                }
                catch
                {
                    return "Error: An error occurred updating your information.";

                }
            })
            .ContinueWith((result) =>
            {
                ParentViewModel.Dialog.ShowDialog("Update Error", result.Result, "Ok");
            });
        }


        internal void Cancel()
        {
            // Ends the whole process with exit code 0, not just this screen.
            Environment.Exit(0);
        }

        internal void Logout()
        {
            // Only asks the client to log out. Local state is cleared in LogoutCompleted when the
            // client invokes that callback.
            SparkTeamClient.SharedSparkClient.RequestLogout();
        }

        /// <summary>
        /// Registered as the logout callback by both login paths. It forgets the remembered login
        /// on disk, blanks the password and login name, and then tells the parent to show the
        /// logged-out state.
        /// </summary>
        internal void LogoutCompleted(WebException ex)
        {
            settings.RememberMe = false;
            settings.LoginName = string.Empty;
            settings.RefreshToken = string.Empty;
            SaveSettings(settings);

            Password = string.Empty;
            LoginName = string.Empty;

            ParentViewModel.Logout();
        }

        internal void ClosePopup()
        {
            ParentViewModel.OpenOptions();
        }
    }

    /// <summary>
    /// On-disk shape of SparkInfo.json. RefreshToken holds the StringEncryption output, or an empty
    /// string once the login has been forgotten.
    /// </summary>
    public class SparkSettings
    {
        public SparkSettings()
        {
        }

        public bool RememberMe { get; set; }
        public string LoginName { get; set; }
        public string RefreshToken { get; set; }
        public string Url { get; set; }
       
    }
}
