/*
 * A registration window with two modes, a plain account or a phone number plus an SMS code, chosen
 * by tab buttons that toggle isPhoneRegist on the shared SDKController singleton. Btn_Send_Click
 * collects the fields and runs CheckFormat. On success it sends the data through RequestRegist,
 * saves the credentials when not in netbar mode, reports the event, hides the window, runs the
 * callback passed to the constructor on the UI dispatcher, and closes. OnChanged makes the
 * placeholder labels follow the boxes' contents, and Btn_Phone_Click requests an SMS code.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace MuLauncher
{
    public partial class RegistWindow_norvefen : Window
    {
        /// <summary>
        /// Callback supplied by the creator, invoked with no arguments after a successful
        /// registration.
        /// </summary>
        Delegate _registerDel = null;
        SDKController _SDKController;
        ServerController _serverInstance;
        public RegistWindow_norvefen(Delegate del)
        {
            InitializeComponent();
            _registerDel = del;
            InitUI();
        }

        private void InitUI() {
            _SDKController = SDKController.Instance;
            _serverInstance = ServerController.Instance;
            ShowInTaskbar = false;
            // The flag lives on the singleton, so it is reset here; otherwise a previous window's
            // phone mode would carry over.
            _SDKController.isPhoneRegist = false;
        }

        private void Btn_NormalRegist_Click(object sender, RoutedEventArgs e) {
            NormalRegistGrid.Visibility = Visibility.Visible;
            PhoneRegistGrid.Visibility = Visibility.Hidden;
            _SDKController.isPhoneRegist = false;
        }

        private void Btn_PhoneRegist_Click(object sender, RoutedEventArgs e) {
            NormalRegistGrid.Visibility = Visibility.Hidden;
            PhoneRegistGrid.Visibility = Visibility.Visible;
            _SDKController.isPhoneRegist = true;
        }

        private void Btn_Send_Click(object sender, RoutedEventArgs e) {
            string account = "";
            string phoneCode = "";
            // The mode flag decides which box supplies the account; phoneCode stays empty in plain
            // mode.
            if (_SDKController.isPhoneRegist) {
                account = PhoneBox.Text;
                phoneCode = PhoneCodeBox.Text;
            } else {
                account = AccountBox.Text;
            }
            string password = PasswordBox.Password;
            string passwordAffirm = PasswordAffirmBox.Password;
            string name = NameBox.Text;
            string IdCard = IdCardBox.Text;

            // Validation reads the controls itself, so the values above are used only to build the
            // request.
            if (!CheckFormat()) return;

            JObject argObj = new JObject {
				{ "account", account },
				{ "password", password },
				{ "passwordAffirm", passwordAffirm },
				{ "name", name },
				{ "idCard", IdCard },
                { "phoneCode", phoneCode },
				{ "serverId", _serverInstance._selectServerId }
			};

            // A false result leaves the window open with the entered data.
            bool result = _SDKController.RequestRegist(argObj);
            if (result)
            {
                if(!_serverInstance._isNetbar) Utils.SaveAccount("天使之战账号.txt", account, password);
                _SDKController.ReportData(33); //注册成功上报
                // Hiding first keeps this window off screen while the callback runs synchronously
                // on the dispatcher; Close follows once the callback returns.
                Hide();
                Dispatcher.Invoke(_registerDel);
                Close();
            }
        }

        /// <summary>
        /// Returns true only when no message was produced; otherwise it shows the message in a
        /// system message box. The checks form three if-else chains: one for the mode, one for
        /// password and account, and one for identity. Each chain stops at its first failure, but a
        /// later chain overwrites ret, so the message shown comes from the last chain that fails.
        /// For example, an empty phone number plus an empty password reports the password.
        /// </summary>
        bool CheckFormat()
        {
            string account = "";
            string phone = "";
            string phoneCode = "";
            string password = PasswordBox.Password;
            string passwordAffirm = PasswordAffirmBox.Password;
            string name = NameBox.Text;
            string IdCard = IdCardBox.Text;
            string ret = "";
            if (_SDKController.isPhoneRegist) {
                phone = PhoneBox.Text;
                phoneCode = PhoneCodeBox.Text;
                account = phone;
                if (phone.Length < 1) ret = "请输入手机号";
                else if (phone.Length != 11) ret = "手机号长度不对";
                else if (phoneCode.Length < 1) ret = "请输入短信验证码";
                else if (!Utils.CheckPasswordFormat(phoneCode)) ret = "短信验证码只能由字母和数字组合";
            } else {
                account = AccountBox.Text;
                if (account.Length < 1) ret = "请输入账号";
            }
            if (password.Length < 1) ret = "请输入密码";
            else if (passwordAffirm.Length < 1) ret = "请输入确认密码";
            else if (password != passwordAffirm) ret = "两次输入的密码不一样";
            else if (!Utils.CheckRegistAccountFormat(account)) ret = "账号只能由字母,下划线和数字组合";
            else if (!Utils.CheckPasswordFormat(password)) ret = "密码只能由字母和数字组合";
            else if (account.Length < 6 || account.Length > 50) ret = "账号长度必须是6-20位";
            else if (password.Length < 6 || password.Length > 50) ret = "密码长度必须是6-20位";
            if (name.Length < 1) ret = "请输入真实姓名";
            else if (IdCard.Length < 1) ret = "请输入身份证号码";
            else if (!Utils.CheckPasswordFormat(IdCard)) ret = "身份证格式不对";
            else if (IdCard.Length != 18) ret = "身份证长度不对";
            if(ret.Length > 0) MessageBox.Show(ret);
            return ret.Length == 0;
        }

        private void PhonePreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit.
            Regex reg = new Regex("[^0-9]+");
            e.Handled = reg.IsMatch(e.Text);
        }

        public bool CheckAccount(string str)
        {
            Regex reg = new Regex("^[0-9a-zA-Z]+$");
            return reg.IsMatch(str);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            OnChanged();
        }

        /// <summary>
        /// A second overload taking RoutedEventArgs lets the same refresh handle
        /// PasswordBox.PasswordChanged, which uses the routed handler type.
        /// </summary>
        private void OnTextChanged(object sender, RoutedEventArgs e)
        {
            OnChanged();
        }

        private void OnChanged()
        {
            // Each hint label is shown only while its box is empty, so it acts as a placeholder.
            AccountText.Visibility = AccountBox.Text.Length > 0 ? Visibility.Hidden : Visibility.Visible;
            PasswordText.Visibility = PasswordBox.Password.Length > 0 ? Visibility.Hidden : Visibility.Visible;
            PasswordAffirmText.Visibility = PasswordAffirmBox.Password.Length > 0 ? Visibility.Hidden : Visibility.Visible;
            NameText.Visibility = NameBox.Text.Length > 0 ? Visibility.Hidden : Visibility.Visible;
            IdCardText.Visibility = IdCardBox.Text.Length > 0 ? Visibility.Hidden : Visibility.Visible;
            PhoneText.Visibility = PhoneBox.Text.Length > 0 ? Visibility.Hidden : Visibility.Visible;
            PhoneCodeText.Visibility = PhoneCodeBox.Text.Length > 0 ? Visibility.Hidden : Visibility.Visible;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try{ this.DragMove(); }
            catch{}
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Btn_Phone_Click(object sender, RoutedEventArgs e) {
            string phone = PhoneBox.Text;
            string ret = "";
            // Only emptiness is checked before requesting the code; the 11-digit rule applies at
            // submit time.
            if (phone.Length < 1) ret = "请输入手机号";
            if (ret.Length > 0) {
                MessageBox.Show(ret);
                return;
            }
            _SDKController.GetPhoneCode(phone);
        }
        private void TextMouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }
        private void TextMouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }
        private void AgreementClick(object sender, MouseButtonEventArgs e) {
            _SDKController.GoAgreement();
        }
    }

}
