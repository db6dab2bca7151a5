using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using BelvaZo;
using ClientApp.Properties;
using Common;
using log4net;
using Message = BelvaZo.IPC.Message;

using Newtonsoft.Json;

namespace ClientApp
{
    public partial class MainWindow : Window
    {
        // This panel shows simple status messages. Used during initialization,
        // or once status checks are enabled
        private const int PANEL_STATUS = 0;

        // This panel requests registration information
        private const int PANEL_REGISTRATION = 1;

        // This panel requests Bitlocker encryption info
        private const int PANEL_BITLOCKER_PROMPT1 = 2;

        // State indicating if we need to register the device
        private const int STATE_CHECKREGISTERED = 0;

        // State indicating user is inputting username info
        private const int STATE_REGISTER = 1;

        // State indicating we're connected and querying the remote service status
        private const int STATE_SHOWSTATUS = 2;

        // State indicating we are sending/received calls to/from the service to determine what fields to prompt for
        private const int STATE_PROMPT_QUERY_SVC = 3;

        // State indicating we are prompting for information
        private const int STATE_PROMPT = 4;

        // State indicating we encountered an error communicating with the service
        private const int STATE_PROMPT_ERROR = 5;

        // Our state machine's current state
        private int currentState = STATE_CHECKREGISTERED;

        // How often to check service status
        private const int SVC_STATUS_TIMER_INTERVAL = 10 * 1000;

        // How often to check server check-in status
        private const int REGISTRATION_TIMER_INTERVAL = 5000;

        // Logging
        private ILog Log = null;

        // IPC communcations
        IPC ipc;

        // Timer to check service status
        System.Timers.Timer svcStatusTimer = null;

        // Is there another status check currently in progress?
        bool _svcStatusCheckInProgress = false;

        // Timer to check if device is registered
        System.Timers.Timer registrationTimer = null;

        // Is there another status check currently in progress?
        bool _registrationCheckInProgress = false;

        // Is there a modal dialog up?
        bool _promptRequestInProgress = false;

        // Whether the service is prompting for a PIN
        bool promptPIN = false;

        // Whether the service is prompting for the email
        bool promptEmail = false;

        /// <summary>
        /// These defaults apply whenever the service omits the length keys.
        /// </summary>
        private const int DEFAULT_MIN_PIN_LENGTH = 4;
        private const int DEFAULT_MIN_PWD_LENGTH = 8;

        // Minimum PIN length
        private int minimumPINLength = DEFAULT_MIN_PIN_LENGTH;

        // Minimum password length
        private int minimumPwdLength = DEFAULT_MIN_PWD_LENGTH;

        // Whether enhanced PINs are enabled
        bool enhancedPIN = false;

        // Whether they require complex passwords
        bool complexPwd = false;

        // Passphrase validator
        PasswordValidator pwdValidator = new PasswordValidator();

        // Mutex around single instance
        Mutex singleInstanceMutex;

        public MainWindow(string[] args)
        {
            InitializeComponent();

            Log = LogManager.GetLogger(typeof(MainWindow));

            // Only one instance may run; a second one quits
            bool createdNew;
            singleInstanceMutex = new Mutex(true, Constants.APPNAME + ".ClientApp", out createdNew);
            if (!createdNew)
            {
                Log.Debug("Another instance is already running; exiting.");
                Application.Current.Shutdown();
                return;
            }

            bannerVersionText.Text = Constants.APPVERSION;

            // Client side of the pipe to the service
            ipc = new IPC(false);

            // OnSvcStatusTimer dispatches its own UI writes
            svcStatusTimer = new System.Timers.Timer(SVC_STATUS_TIMER_INTERVAL);
            svcStatusTimer.Elapsed += OnSvcStatusTimer;

            // Elapsed fires on a pool thread, but CheckIfRegistered changes the UI
            registrationTimer = new System.Timers.Timer(REGISTRATION_TIMER_INTERVAL);
            registrationTimer.Elapsed += (sender, e) => Dispatcher.BeginInvoke(new Action(() => CheckIfRegistered(sender, e)));

            // /prompt asks for the BitLocker info, anything else checks registration
            if (args.Length > 0 && args[0] == "/prompt")
            {
                ChangeToState(STATE_PROMPT_QUERY_SVC);
            }
            else
            {
                ChangeToState(STATE_CHECKREGISTERED);
            }
        }

        // Update the UI state to reflect the validity of the input
        // so the user knows what's going on
        private void UpdateSaveBtnState()
        {
            bool valid = true;
            List<String> messages = new List<String>();

            // Only fields the service asked for affect the result.
            if (promptPIN)
            {
                // Check that the PIN is valid against what needs
                // to be passed to Windows
                string bitlockerPIN = EncryptPassphraseTextBox.Text;
                // Empty input disables Save without adding a message, so the error text stays
                // blank.
                if (string.IsNullOrEmpty(bitlockerPIN))
                {
                    valid = false;
                }
                else if (bitlockerPIN.Length > 0 && !pwdValidator.isValid(bitlockerPIN, messages))
                {
                    valid = false;
                }
            }
            if (promptEmail)
            {
                // Check if the email is valid
                string email = EncryptEmailAddressTextBox.Text;
                if (string.IsNullOrEmpty(email))
                {
                    valid = false;
                }
                else
                {
                    // Validate the email is valid RFC-822
                    bool isValidRFC822 = true;
                    try
                    {
                        // MailAddress throws FormatException on malformed input, which the catch
                        // below turns into invalid.
                        var addr = new System.Net.Mail.MailAddress(email);
                        if (string.IsNullOrEmpty(addr.User) || string.IsNullOrEmpty(addr.Host))
                        {
                            isValidRFC822 = false;
                        }
                    }
                    catch (Exception)
                    {
                        isValidRFC822 = false;
                    }
                    if (!isValidRFC822)
                    {
                        messages.Add("Email is invalid");
                        valid = false;
                    }
                }
            }

            // Validator messages and the email message are shown one per line.
            if (messages.Count > 0)
            {
                encryptionErrorText.Text = string.Join("\n", messages);
            }
            else
            {
                encryptionErrorText.Text = "";
            }

            EncryptSaveBtn.IsEnabled = valid;
        }

        // Check to see if the device is registered to this user
        // Get service availability
        private async void CheckIfRegistered(Object sender, ElapsedEventArgs e)
        {
            // If a check is already in progress, skip it
            if (this._registrationCheckInProgress)
            {
                return;
            }

            try
            {
                // Set inside the try so the finally always clears it, even when the round trip
                // times out or throws.
                this._registrationCheckInProgress = true;

                // Check if we're checked in
                Message response = await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_ISREGISTERED, null, 30000);

                // Not registered
                if ((response != null) && (response.responseCode == Constants.ERR_NOTEXIST))
                {
                    // Any null response or code other than ERR_NOTEXIST and OK changes nothing here, so the
                    // registration timer keeps polling.
                    ChangeToState(STATE_REGISTER);
                }
                else if (response != null && response.responseCode == Constants.OK)
                {
                    // Otherwise we're registered, change to the status checking state
                    registrationTimer.Stop();
                    ChangeToState(STATE_SHOWSTATUS);
                }
            }
            catch (Exception ex)
            {
                // Failed to get back response in time
                statusTextBlock.Text = ex.Message;

                // The status state sets no text of its own, so the exception message written above
                // stays visible until the next status tick.
                ChangeToState(STATE_SHOWSTATUS);
            }
            finally
            {
                this._registrationCheckInProgress = false;
            }
        }


        // Ask service what PIN/SSR/etc it wants and present the UI to the user
        private async void QueryPromptValuesAsync()
        {
            if (this._promptRequestInProgress)
            {
                return;
            }

            Dictionary<string, string> resultDict = null;

            // Keys read from the response:
            // promptPIN
            // promptEmail
            // PIN
            // email
            // and the BitLocker policy values
            try
            {
                Log.Debug("Launching round trip to service");
                // Waits up to 30 s for the reply.
                var message = await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_GET_PROMPT_INFO, null, 30000);
                if (message == null)
                {
                    throw new Exception("Error contacting service");
                }

                Log.Debug("Received response from service");
                var json = message.GetResponseArg0(null);
                resultDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                // The body is parsed before the code is checked so an error reply's "error" key
                // can become the exception text.
                if (message.responseCode != Constants.OK)
                {
                    string value = null;
                    if (resultDict.TryGetValue("error", out value))
                    {
                        throw new Exception(value);
                    }
                    else
                    {
                        throw new Exception("Unhandled response from service: " + json);
                    }
                }
            }
            catch (Exception e)
            {
                // Error getting service info
                Log.Error("Error querying prompt values", e);
                // Every failure, including a service-supplied error, ends with the same fixed
                // status text; the detail goes only to the log.
                ChangeToState(STATE_PROMPT_ERROR);
                return;
            }

            // Reset state
            promptPIN = false;
            // Resetting before parsing means a key missing from this response falls back to the
            // default, not to an earlier query's value.
            promptEmail = false;
            minimumPINLength = DEFAULT_MIN_PIN_LENGTH;
            minimumPwdLength = DEFAULT_MIN_PWD_LENGTH;
            enhancedPIN = false;
            complexPwd = false;

            bool hasTPM = false;

            string outValue;
            // Only the presence of the key counts; its value is ignored, so even "0" turns the
            // prompt on.
            if (resultDict.TryGetValue("promptPIN", out outValue))
            {
                promptPIN = true;
            }

            if (resultDict.TryGetValue("promptEmail", out outValue))
            {
                promptEmail = true;
            }

            if (resultDict.TryGetValue("PIN", out outValue))
            {
                EncryptPassphraseTextBox.Text = outValue;
            }

            if (resultDict.TryGetValue("email", out outValue))
            {
                EncryptEmailAddressTextBox.Text = outValue;
            }

            if (resultDict.TryGetValue("bitlockerPINLength", out outValue))
            {
                // Convert.ToInt32 throws FormatException on non-numeric text and OverflowException
                // beyond Int32; a null value yields 0.
                minimumPINLength = Convert.ToInt32(outValue);
            }

            if (resultDict.TryGetValue("bitlockerPwdLength", out outValue))
            {
                minimumPwdLength = Convert.ToInt32(outValue);
            }

            if (resultDict.TryGetValue("bitlockerEnhancedPIN", out outValue))
            {
                // Only the exact string "1" enables this; "true" or " 1" leave it off.
                enhancedPIN = (outValue == "1");
            }

            if (resultDict.TryGetValue("bitlockerComplexPwd", out outValue))
            {
                complexPwd = (outValue == "1");
            }

            if (resultDict.TryGetValue("bitlockerHasTPM", out outValue))
            {
                hasTPM = (outValue == "1");
            }

            // Cleared first so rules from a previous query do not stack with the new ones.
            pwdValidator.Clear();

            // A missing bitlockerHasTPM key leaves hasTPM false, so passphrase rules apply rather
            // than PIN rules.
            if (hasTPM)
            {
                // PINs use min and max allowed values
                int pinMax = Math.Max(minimumPINLength, 20);
                // Math.Max keeps the upper bound at least the minimum: a minimum of 6 allows 6 to
                // 20 characters, and a minimum of 25 allows exactly 25.
                pwdValidator.Add(new LengthValidator(minimumPINLength, pinMax));

                // Check max digits that can't repeat
                pwdValidator.Add(new SequenceValidator(3));

                // If they require pure numeric, check to make sure its a regular PIN
                if (!enhancedPIN)
                {
                    // Digits-only is enforced only without enhanced PINs, which may contain other
                    // characters.
                    pwdValidator.Add(new NumericValidator());
                }
            }
            else
            {
                // Passphrases have a max of 256 characters
                pwdValidator.Add(new LengthValidator(minimumPwdLength, 256));

                // Without complexPwd, length is the only passphrase rule.
                if (complexPwd)
                {
                    // Password requires 3 of the following
                    NofMValidator complexity = new NofMValidator(3);
                    complexity.Add(new UpperCaseValidator(1, 0));
                    complexity.Add(new LowerCaseValidator(1, 0));
                    complexity.Add(new DigitValidator(1, 0));
                    complexity.Add(new NonAlphaNumValidator(1, 0));
                    pwdValidator.Add(complexity);

                    // Check account name/full name aren't in password
                    var userAccountName = Environment.UserName;
                    // Joined with "/", e.g. domain CORP and user jo give "CORP/jo".
                    var fullUserName = Environment.UserDomainName + "/" + Environment.UserName;
                    pwdValidator.Add(new AccountNameValidator(userAccountName, fullUserName));
                }
            }

            // When the service asks for neither field there is nothing to enter, so go straight to
            // the status view.
            int nextState = (promptPIN || promptEmail) ? STATE_PROMPT : STATE_SHOWSTATUS;
            ChangeToState(nextState);
        }


        // Stop all processing/timers/etc so UI can be closed
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The null-conditional call covers a mutex that was never assigned; Close releases its
            // handle.
            singleInstanceMutex?.Close();
            Log.Debug("App shutdown request; exiting.");
        }


        // Get status from the service
        private async void OnSvcStatusTimer(Object sender = null, ElapsedEventArgs e = null)
        {
            // If a check is already in progress, skip it
            if (this._svcStatusCheckInProgress)
            {
                return;
            }

            try
            {
                this._svcStatusCheckInProgress = true;

                // Container to build info for display
                String desc = null;

                // Query service information
                Message response = await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_GETSVCSTATUS, null, 30000);
                if (response == null)
                {
                    throw new Exception("Could not contact service");
                }
                else if (response.responseCode < 0)
                {
                    desc = response.FormatError();
                }
                else
                {
                    // A success code with no argument still yields readable text instead of a
                    // null.
                    desc = response.GetResponseArg0(null) ?? "Error: could not communicate with service";
                }

                // AVMsgAsync handles its own round-trip errors and always returns advice text,
                // which is appended after a blank line.
                desc += "\n\n";
                desc += await AVMsgAsync();

                // We're on a background thread, so we need to dispatch to UI thread
                statusTextBlock.Dispatcher.Invoke(() =>
                {
                    statusTextBlock.Text = desc;
                });

                // Send a flush indicating we're done
                // We might occasionally run into a situation where we are connected
                // but we don't see the flush, since the connection already closed, so a timeout
                // indicates a successful round-trip. A little kludgy but works.
                await ipc.client_DoRoundTripAsync(IPC.IPC_ANTIVIRUS_HELP, null, REGISTRATION_TIMER_INTERVAL);

            }
            catch (Exception ex)
            {
                // The catch may also run off the UI thread, so the error text is dispatched too.
                statusTextBlock.Dispatcher.Invoke(() =>
                {
                    statusTextBlock.Text = ex.Message;
                });
                Log.Error("Error contacting service", ex);
            }
            finally
            {
                this._svcStatusCheckInProgress = false;
            }
        }

        // Change state
        private void ChangeToState(int state)
        {
            if (state == STATE_CHECKREGISTERED)
            {
                ShowPanel(PANEL_STATUS);

                // Indicate we're pinging, for better UI
                statusTextBlock.Text = "Querying service status...";

                // Called directly so the first check runs now rather than after the first 5 s
                // interval; it returns at its first await, before the timer starts.
                CheckIfRegistered(null, null);
                registrationTimer.Start();
            }
            else if (state == STATE_REGISTER)
            {
                // Polling stops once the outcome is known, so a later tick cannot switch panels
                // under the user.
                registrationTimer.Stop();
                ShowPanel(PANEL_REGISTRATION);
            }
            else if (state == STATE_SHOWSTATUS)
            {
                registrationTimer.Stop();
 
                // Start the status timer
                svcStatusTimer.Start();

                // Show status panel
                ShowPanel(PANEL_STATUS);
            }
            else if (state == STATE_PROMPT_QUERY_SVC)
            {
                ShowPanel(PANEL_STATUS);
                statusTextBlock.Text = "Contacting service...";
                // Not awaited; the method logs its own errors and moves to the next state itself.
                QueryPromptValuesAsync();
            }
            else if (state == STATE_PROMPT)
            {
                ShowPanel(PANEL_BITLOCKER_PROMPT1);

                // Set our info to disabled so the user knows it's not ready
                EncryptSaveBtn.IsEnabled = false;

                // Show or hide each panel
                PINPanel.Visibility = promptPIN ? Visibility.Visible : Visibility.Collapsed;
                // A collapsed field is skipped by the checks in OnSubmitBLInfo, which look at
                // panel visibility.
                SSRPanel.Visibility = promptEmail ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (state == STATE_PROMPT_ERROR)
            {
                ShowPanel(PANEL_STATUS);
                statusTextBlock.Text = "Error contacting service";
            }

            // Store that we're in a new state
            currentState = state;
        }

        // Show the correct panel
        private void ShowPanel(int panel)
        {
            // Exactly one of the three panels is visible afterwards; any other value leaves
            // visibility unchanged.
            if (panel == PANEL_STATUS)
            {
                RegistrationPanel.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Visible;
                BitlockerPINPanel.Visibility = Visibility.Collapsed;
            }
            else if (panel == PANEL_REGISTRATION)
            {
                RegistrationPanel.Visibility = Visibility.Visible;
                StatusPanel.Visibility = Visibility.Collapsed;
                BitlockerPINPanel.Visibility = Visibility.Collapsed;
            }
            else if (panel == PANEL_BITLOCKER_PROMPT1)
            {
                RegistrationPanel.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Collapsed;
                BitlockerPINPanel.Visibility = Visibility.Visible;
            }
        }

        // If user clicked on the tray icon to show it again,
        // show the UI. This allows us to hide when the user
        // clicks on the close button without actually closing
        public void OnShowUI(object sender, EventArgs args)
        {
            Show();
            WindowState = WindowState.Normal;

            // Re-enable status check timers for any on-screen panels that have status
            Log.Debug("Re-enabling visible UI timers");
            // Only the status state has a timer to resume; the other states poll nothing.
            if (currentState == STATE_SHOWSTATUS)
            {
                if (!svcStatusTimer.Enabled)
                {
                    svcStatusTimer.Start();
                }
            }
        }

        public async void OnRegisterBtn(object sender, RoutedEventArgs eventArgs)
        {
            registrationErrorText.Text = "";
            // The status panel covers the form while the request is in flight.
            ShowPanel(PANEL_STATUS);
            statusTextBlock.Text = "Registering device...";
            try
            {

                // Send register message with email address to be registered
                var response = await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_REGISTER, new string[] { EmailAddressTextBox.Text }, 30000);
                if (response == null)
                {
                    throw new Exception("Could not contact service");
                }
                else if (response.responseCode != Constants.OK)
                {
                    throw new Exception(response.FormatError());
                }

                // Success, show status
                ChangeToState(STATE_SHOWSTATUS);

                // As we've just registered, force an update of service info
                string avMessage = await AVMsgAsync();

                // Written after ChangeToState so this text is what shows until the next status
                // tick replaces it.
                statusTextBlock.Text = "Device registered successfully.\n\n" + avMessage;

                // Send a flush indicating we're done
                // We might occasionally run into a situation where we are connected
                // but we don't see the flush, since the connection already closed, so a timeout
                // indicates a successful round-trip. A little kludgy but works.
                await ipc.client_DoRoundTripAsync(IPC.IPC_ANTIVIRUS_HELP, null, REGISTRATION_TIMER_INTERVAL);
            }
            catch (Exception e)
            {
                // Change back to registration state
                ShowPanel(PANEL_REGISTRATION);

                // The service's error detail is only logged; the user sees a fixed message.
                Log.Debug("Error registering device: " + e.Message);
                registrationErrorText.Text = "Could not register this device under that username. Please try again.";
            }
        }


        // Close window
        // Use Shutdown instead or WPF quits if the current active window is set
        // to something else, even if this window is not shown.
        private void OnStatusCloseBtn(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }


        // This handler allows us to automatically give 
        // keyboard focus to the email address text box
        private void EmailAddressTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Convert.ToBoolean(e.NewValue))
            {
                EmailAddressTextBox.Focus();
            }
        }


        // Check if all characters are digits
        private bool IsDigit(string s)
        {
            foreach (char c in s)
            {
                if (!Char.IsDigit(c))
                {
                    return false;
                }
            }
            return true;
        }


        // Submit text button
        private async void OnSubmitBLInfo(object sender, RoutedEventArgs e)
        {
            string bitlockerPIN = EncryptPassphraseTextBox.Text;
            string ssrEmail = EncryptEmailAddressTextBox.Text;

            encryptionErrorText.Text = "";

            // Panel visibility mirrors promptPIN and promptEmail, as set by ChangeToState.
            if ((PINPanel.Visibility == Visibility.Visible && String.IsNullOrEmpty(bitlockerPIN)) ||
                (SSRPanel.Visibility == Visibility.Visible && string.IsNullOrEmpty(ssrEmail)))
            {
                encryptionErrorText.Text = "All fields are required";
                return;
            }

            if (PINPanel.Visibility == Visibility.Visible)
            {
                // Empty arg to get message content
                List<String> messages = new List<String>();
                // The validator's detailed messages are discarded here; a single fixed message is
                // shown.
                if (!pwdValidator.isValid(EncryptPassphraseTextBox.Text, messages))
                {
                    encryptionErrorText.Text = "The passphrase does not meet the minimum complexity requirements";
                    return;
                }
            }

            // Clear UI
            ShowPanel(PANEL_STATUS);
            statusTextBlock.Text = "Saving info...";

            // Both values are always sent in this order, PIN then email, even when one field is
            // hidden; a hidden field holds whatever the service supplied or the empty string.
            string[] args = { bitlockerPIN, ssrEmail };

            try
            {
                var response = await ipc.client_DoRoundTripAsync(IPC.IPC_CMD_WDE_INFO, args, 30000);
                if (response == null)
                {
                    throw new Exception("Error contacting service");
                }
                else if (response.responseCode != Constants.OK)
                {
                    string errorText = response.FormatError();
                    Log.Debug("Error contacting server: " + errorText);
                    Log.Debug("Response arg 0: " + response.GetResponseArg0(null));
                    throw new Exception(errorText);
                }

                // Success
                // Change back to status state so we show the returned
                // Bitlocker info to the user
                ChangeToState(STATE_SHOWSTATUS);
                // Set after ChangeToState so this confirmation replaces any earlier status text.
                statusTextBlock.Text = "BitLocker information saved.";
            }
            catch (Exception ex)
            {
                // Show error UI
                ShowPanel(PANEL_BITLOCKER_PROMPT1);
                // The prompt panel returns with the typed values still in place, so the user can
                // retry.
                encryptionErrorText.Text = "Error setting passphrase info. Please try again. " + ex.Message;
                encryptionErrorText.Visibility = Visibility.Visible;
            }
        }

        // Give status text
        private async Task<string> AVMsgAsync()
        {
            string avApp = null;

            var message = new Message(IPC.IPC_ANTIVIRUS_NAME, null);
            try
            {
                // Waits at most 5 s, reusing the registration interval constant.
                var response = await ipc.client_DoRoundTripAsync(message, REGISTRATION_TIMER_INTERVAL);
                // Exactly one argument is required; a null response or any other count falls
                // through to the generic advice.
                if ((response?.responseArgs?.Length == 1))
                {
                    avApp = response.responseArgs[0];
                    if (!string.IsNullOrEmpty(avApp))
                    {
                        // An empty name also falls through to the generic advice.
                        return $"To ensure proper operation, add BelvaZoSvc.exe as a trusted application in {avApp}.";
                    }
                }
            }
            catch (Exception afe)
            {
                Log.Warn("Could not get AV name", afe);
            }

            // Either no message query, or no AV detected
            return "To ensure proper operation, add BelvaZoSvc.exe as a trusted application in your antivirus software.";
        }

        // Re-validate when the passphrase changes
        private void EncryptPassphraseTextBox_TextChanged(object sender, TextChangedEventArgs eventArgs)
        {
            UpdateSaveBtnState();
        }

        // Re-validate when the recovery email changes
        private void EncryptEmailAddressTextBox_TextChanged(object sender, TextChangedEventArgs eventArgs)
        {
            UpdateSaveBtnState();
        }
    }
}
