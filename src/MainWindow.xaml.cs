/*
 * Drives the launcher's main window. At construction it loads saved user data from an XML file,
 * and on a first run it falls back to an INI file of install parameters; on load it requests the
 * game module list, and the callback picks the current game and fetches its version, banner images
 * and notices. Login, registration and token checks go through the SDK controller singleton, while
 * game and server state lives on the server controller singleton, and every handler here reads and
 * writes both. Starting a game first checks login and local files; if a download or update is
 * pending, the flow runs download, a timer-driven unzip progress estimate and a local version
 * rewrite, then calls StartGame again. The XML user document is saved on close requests and before
 * each launch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;

namespace MuLauncher
{
	/// <summary>
	/// MainWindow.xaml 的交互逻辑
	/// </summary>
	public partial class MainWindow : Window
	{
		ServerController _serverInstance;
		SDKController	_SDKController;
		XmlDocument		_xmlDoc;
		XmlElement		_xmlRoot;
		/// <summary>
		/// KillMuchGameProcesses kills every process of the selected game once more than this many
		/// are running; with the default of 3, a fourth copy triggers it.
		/// </summary>
		private int		_clientMax = 3;
		private BackgroundWorker bgWorker;
		private DispatcherTimer _dispatcherTimer;

		/// <summary>
		/// Set to the game's process name just before launch, so CheckStartGame can refuse a second
		/// launch while a process by that name is running.
		/// </summary>
		private string _startGame;// 下载或启动的游戏
		private SrvInfo _curSrvInfo;
		/// <summary>
		/// Both flags are computed in RequestGameVersion and RequestLocalVersion; when both are
		/// set, DownloadOrStart chooses the full download over the update.
		/// </summary>
		private bool _needUpdate = false;
		private bool _needDownload = false;
		/// <summary>
		/// True from DownloadHttpFile until UZipSuccess; it blocks a second download and makes
		/// StartGame defer to the progress window.
		/// </summary>
		private bool _downloading = false;
		/// <summary>
		/// Set when the user data XML has no InstallName attribute; it changes login, launch,
		/// download and reporting behavior throughout the window.
		/// </summary>
		private bool _firstInstall = false;
		private int _step = 0;
		/// <summary>
		/// Milliseconds spent downloading, added per timer tick; after the download it scales the
		/// speed of the unzip progress estimate.
		/// </summary>
		private int _downloadTime = 0;
		/// <summary>
		/// Progress value shown at the end of the download on a 0-100 scale; the remaining points
		/// are filled during unzipping.
		/// </summary>
		private int _downloadPercent = 90;
		/// <summary>
		/// Progress timer period in milliseconds, and also the time added to _downloadTime on each
		/// tick.
		/// </summary>
		private int _interval = 20;
		private System.Windows.Forms.Timer _progresTimer;
		/// <summary>
		/// True between DownloadCompletedHandler and UZipSuccess; it switches HandleProgressTime
		/// from timing the download to advancing the unzip bar.
		/// </summary>
		private bool _uZiping = false;

		/// <summary>
		/// Hold byte counts while downloading; DownloadCompletedHandler reuses them as a 0-100
		/// percentage scale for unzipping.
		/// </summary>
		double				downSizeMax = 100;
		double				curDownSize = 0;

		/// <summary>
		/// Created only by CheckLuncherUpdateOrDown and closed and cleared in UZipSuccess; null
		/// means no progress UI, so every progress update checks it first.
		/// </summary>
		ProgressWindow_norvefen progressWindow;

		ImageList _imageList;
		NoticeList _noticeList;
		/// <summary>
		/// Holds the banner images in the same order as _imageList.items, so _pageIndex indexes
		/// both.
		/// </summary>
		List<System.Windows.Controls.Image> PageImage = new List<System.Windows.Controls.Image>();
		/// <summary>
		/// Drag state for banners: a press records the start point and arms the click, and moving
		/// past the system drag distance disarms it so the release does not open a link.
		/// </summary>
		Point _imageStartPoint;
		bool _imageMoveState = false;
		int _pageIndex = 0;

		private Delegate _registerDel;

		/// <summary>
		/// Guards the first-install report so it is sent at most once per window.
		/// </summary>
		bool _isReport = false;

		public MainWindow()
		{
			try
			{
				// Browser settings are applied before InitializeComponent so they are in place
				// before the window's controls are created.
				Utils.SetWebBrowserFeatures(9);
				Utils.BrowserEmulationSet();

				InitializeComponent();

				// Shows any exception that escapes a dispatcher handler; Handled is not set, so
				// the exception still follows WPF's default unhandled path afterwards.
				System.Windows.Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
				//初始化
				_serverInstance = ServerController.Instance;
				_SDKController = SDKController.Instance;
				bgWorker = new BackgroundWorker();
				_dispatcherTimer = new DispatcherTimer();
				_progresTimer = new System.Windows.Forms.Timer();
				// The progress timer is wired and left stopped; ShowQuickProgress starts it when a
				// download begins.
				_progresTimer.Tick += new EventHandler(HandleProgressTime);
				_progresTimer.Interval = _interval;
				_progresTimer.Enabled = true;
				_progresTimer.Stop();
				// InitUserData runs after both controller singletons are fetched because it writes
				// flags onto the server controller.
				InitUI();
				InitUserData();
			}
			catch(Exception e)
			{
				// Construction failures are shown instead of thrown, so the window can open with
				// only some of its state initialized.
				System.Windows.MessageBox.Show("报错啦 ~~" + e.Message);
			}
		}

		/// <summary>
		/// Shows the message and stack trace of the unhandled exception in a message box.
		/// </summary>
		void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			System.Windows.MessageBox.Show(e.Exception.Message + "\r\n" + e.Exception.StackTrace, "系统信息launcher");
		}

		#region 初始化UI

		/// <summary>
		/// Shows the login layer and resets registration to account mode rather than phone mode.
		/// </summary>
		private void InitUI()
		{
			MainLayer.Visibility = Visibility.Visible;
			_SDKController.isPhoneRegist = false;
		}

		/// <summary>
		/// Loads the user data XML and creates a UserData root when the file is missing or fails to
		/// load; load errors are swallowed, so a corrupt file behaves like a first run.
		/// </summary>
		private void InitUserData()
		{
			_xmlDoc	= new XmlDocument();
			try
			{
				if(File.Exists(Utils.getUserDataPath()))	_xmlDoc.Load(Utils.getUserDataPath());
			}catch {}
			//创建 XMLElement  
			_xmlRoot = _xmlDoc.DocumentElement;
			//创建根元素，先有根元素，才能增加子元素。同时，一个 XmlDocument 只能加载一个根元素  
			if(_xmlRoot == null)
			{
				_xmlRoot = _xmlDoc.CreateElement("UserData");
				_xmlDoc.AppendChild(_xmlRoot); 
			}
			string name = string.Empty;
			string cmd	= string.Empty;
			string isNetbar	= string.Empty;
			string isOpenFcm = string.Empty;
			// A saved InstallName marks a returning user. Otherwise the values are read once from
			// param.ini under Utils.getRootPath() and copied onto the root, so later runs take the
			// first branch.
			if(_xmlRoot.HasAttribute("InstallName"))
			{
				name	= _xmlRoot.GetAttribute("InstallName");
				cmd		= _xmlRoot.GetAttribute("CMD");
				isNetbar	= _xmlRoot.GetAttribute("Netbar");
				isOpenFcm	= _xmlRoot.GetAttribute("openFcm");
			}
			else
			{
				try
				{
					name	= IniFileUtils.ReadContentValue("InstallParam", "InstallName",	Utils.getRootPath() + "param.ini");
					cmd		= IniFileUtils.ReadContentValue("InstallParam", "CMD",			Utils.getRootPath() + "param.ini");
					isNetbar= IniFileUtils.ReadContentValue("InstallParam", "NETBAR",		Utils.getRootPath() + "param.ini");
					isOpenFcm= IniFileUtils.ReadContentValue("InstallParam", "openFcm",		Utils.getRootPath() + "param.ini");
					_xmlRoot.SetAttribute("InstallName", name);
					_xmlRoot.SetAttribute("CMD", cmd);
					_xmlRoot.SetAttribute("Netbar", isNetbar);
					_xmlRoot.SetAttribute("openFcm", isOpenFcm);
				}
				catch {}
				// Set even when reading the INI fails, so a missing param.ini still counts as a
				// first install.
				_firstInstall = true;
			}

			// Any non-empty value, even "0", turns the flag on; only an empty or missing value
			// turns it off.
			_serverInstance._isNetbar = isNetbar != null && isNetbar.Length > 0;
			_serverInstance._isOpenFcm = isOpenFcm != null && isOpenFcm.Length > 0;
			_serverInstance._isOpenFcm = true;

			// place_id is set only when exactly one entry comes back for the install name;
			// otherwise the controller keeps its prior value.
			List<string> tableNames = Utils.GetInstallParams(name);
			if(tableNames.Count == 1)
			{
				_serverInstance.place_id = tableNames[0];
				Console.WriteLine("_serverInstance.place_id:" + _serverInstance.place_id);
			}

			// The MAC attribute is refreshed on every start and written when the document is next
			// saved.
			string mac = Utils.GetMacAddressByNetworkInformation();
			_xmlRoot.SetAttribute("MAC", mac);

			if(_firstInstall && !_isReport)
			{
				_SDKController.ReportData((int)SDKReportType.clickNormalInstall);
				_isReport = true;
			}
		}

		/// <summary>
		/// DragMove throws when the left button is not down; the empty catch absorbs that.
		/// </summary>
		private void Window_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DragMove();
			}
			catch { }
		}

		/// <summary>
		/// Saves user data, then shows the exit confirmation layer instead of closing; the real
		/// exit happens in Btn_Ok_Click.
		/// </summary>
		private void Btn_Close_Click(object sender, RoutedEventArgs e)
		{
			_xmlDoc.Save(Utils.getUserDataPath());
			GameOutLayer.Visibility = System.Windows.Visibility.Visible;
		}

		/// <summary>
		/// Counts running processes named after the selected game and, only when there are more
		/// than _clientMax, kills all of them rather than just the extras; 4 running with a maximum
		/// of 3 kills all 4.
		/// </summary>
		private void KillMuchGameProcesses()
		{
			string gameName = _serverInstance.GetGameName(_serverInstance._selectGame);
			List<System.Diagnostics.Process> pList = new List<System.Diagnostics.Process>(System.Diagnostics.Process.GetProcessesByName(gameName));
			if(pList.Count > _clientMax)
			{
				foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(gameName))
				{
					p.Kill();
				}
			}
		}

		private void Btn_Mini_Click(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}

		/// <summary>
		/// Confirmed exit: trims excess game processes, deletes the selected game's config file
		/// (ignoring failures) and ends the application.
		/// </summary>
		public void Btn_Ok_Click(object sender, RoutedEventArgs e)
		{
			KillMuchGameProcesses();
			string configPath = Utils.getGameConfigPath(_serverInstance._selectGame);
			if(File.Exists(configPath))
			{
				try
				{
					File.Delete(configPath);
				}
				catch
				{}
			}

			// Environment.Exit ends the process right after the dispatcher shutdown is requested.
			System.Windows.Application.Current.Shutdown();
			System.Environment.Exit(0);
		}

		public void Btn_Cancel_Click(object sender, RoutedEventArgs e)
		{
			GameOutLayer.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Every close attempt is cancelled and turned into the confirmation layer, so the window
		/// only ends through Btn_Ok_Click.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			# region 退出窗口确定界面
			_xmlDoc.Save(Utils.getUserDataPath());
			GameOutLayer.Visibility = System.Windows.Visibility.Visible;
			e.Cancel = true;
			#endregion
		}

		#endregion

		#region 账号登录

		private void Btn_Login_Click(object sender, RoutedEventArgs e)
		{
			AccountLogin();
		}

		/// <summary>
		/// Errors while getting or opening the password recovery URL are ignored.
		/// </summary>
		private void Btn_Forget_Click(object sender, MouseButtonEventArgs e)
		{
			try
			{
				string forgetUrl = _SDKController.GetForgetUrl();
				Utils.OpenUrl(forgetUrl);
			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Shared hover handlers for clickable text and images: a hand cursor on enter, an arrow on
		/// leave.
		/// </summary>
		private void TextMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			this.Cursor = System.Windows.Input.Cursors.Hand;
		}

		private void TextMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			this.Cursor = System.Windows.Input.Cursors.Arrow;
		}

		private delegate void QuickRegistDel(string account, string password);
		/// <summary>
		/// Placeholder labels show only while the matching box is empty; the two overloads let both
		/// TextBox and PasswordBox change events share this logic.
		/// </summary>
		private void OnLoginTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			AccountText.Visibility = AccountBox.Text.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
			PasswordText.Visibility = PasswordBox.Password.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
		}
		private void OnLoginTextChanged(object sender, RoutedEventArgs e)
		{
			AccountText.Visibility = AccountBox.Text.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
			PasswordText.Visibility = PasswordBox.Password.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
		}

		private delegate void ThirdLoginDel();
		/// <summary>
		/// Reports the login success, then continues on the common post-login path.
		/// </summary>
		private void ThirdLoginSuccess()
		{
			_SDKController.ReportData((int)SDKReportType.loginPageSuccess);
			LoginBack();
		}

		private void Btn_QQ_Click(object sender, MouseButtonEventArgs e)
		{
		}

		private void Btn_WeiXin_Click(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// When real-name verification is required, opens the modal registration dialog with
		/// RegisterSuccess as its callback; otherwise swaps the main layer for the in-window
		/// registration layer.
		/// </summary>
		private void Btn_Random_Click(object sender, MouseButtonEventArgs e)
		{
			if(_serverInstance._needRealName)
			{
				_registerDel = new RegisterDel(RegisterSuccess);
				new RegistWindow_norvefen(_registerDel) { Owner = this }.ShowDialog();
				return;
			}
			RegistLayerGrid.Visibility = System.Windows.Visibility.Visible;
			MainLayer.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Asks the SDK for a quick-registered account; QuickRegistCall then fills the login boxes
		/// with the returned credentials.
		/// </summary>
		private void RandomAccount()
		{
			_SDKController.RequestQuickRegist(this, new QuickRegistDel(QuickRegistCall));
		}

		private void QuickRegistCall(string account, string password)
		{
			AccountBox.Text		= account;
			PasswordBox.Password	= password;
		}

		private delegate void RegisterDel();
		/// <summary>
		/// Common continuation after any successful login or registration. With real-name required,
		/// an empty _fcm falls back to _realName; a null or "0" result opens the verification page,
		/// clears the token and stops without launching.
		/// </summary>
		private void LoginBack()
		{
			if(_serverInstance._needRealName)
			{
				string fcm = _SDKController._fcm != null && _SDKController._fcm.Length > 0 ? _SDKController._fcm : _SDKController._realName;
				if(fcm == null || fcm == "0")
				{
					string fcmUrl = _SDKController.GetfcmUrl();
					Utils.OpenUrl(fcmUrl);
					_SDKController._token = "";
					RefreshAccount();
					return;
				}
			}
			RefreshAccount();
			// First-install runs launch straight away; other runs first request role info and
			// multi-game module data.
			if(_firstInstall)	StartGame(true);
			else
			{
				Command.RequestRoleInfo(_serverInstance.GetRoleInfoUrl());
				Command.checkMultiGameModData();
				StartGame(true);
			}
		}

		private delegate void fcmDelegate();
		/// <summary>
		/// Retries the account login after verification succeeds.
		/// </summary>
		private void fcmSuccess()
		{
			AccountLogin();
		}

		/// <summary>
		/// Saves the account and a protected password on the XML root so RefreshAccount can restore
		/// them, then continues the post-login flow.
		/// </summary>
		private void LoginSuccess()
		{
			_xmlRoot.SetAttribute("account", _SDKController._account);
			_xmlRoot.SetAttribute("password", Utils.ProtectPassword(_SDKController._password));
			LoginBack();
		}

		/// <summary>
		/// Checks the login boxes as an else-if chain (empty account, empty password, then length
		/// over 20) and stops at the first failure; the message is shown only when showTips is
		/// true.
		/// </summary>
		private bool CheckAccount(bool showTips = false)
		{
			string account = AccountBox.Text;
			string password = PasswordBox.Password;
			string err = "";
			if (account.Length < 1) err = "请输入账号";
			else if (password.Length < 1) err = "请输入密码";
			else if (account.Length < 1 || account.Length > 20) err = "账号长度必须是6-20位";
			else if (password.Length < 1 || password.Length > 20) err = "密码长度必须是6-20位";
			if (err.Length > 0)
			{
				if (showTips) System.Windows.MessageBox.Show(err);
				return false;
			}
			else
				return true;
		}

		private delegate void LoginDel();
		/// <summary>
		/// A valid cached SDK token skips the credential request and goes straight to StartGame;
		/// otherwise the boxes are checked and sent with the selected server id.
		/// </summary>
		private void AccountLogin()
		{
			if(_SDKController.CheckToken())
			{
				StartGame(true);
			}
			else if(CheckAccount(true))
			{
				JObject jsonParam = new JObject
				{
					{"account", AccountBox.Text},
					{"password", PasswordBox.Password},
					{"serverId", _serverInstance._selectServerId}
				};
				bool logined = _SDKController.RequestLogin(jsonParam);
				if(logined)
				{
					// Dispatcher.Invoke runs LoginSuccess on the UI thread, synchronously when
					// already on it, because it touches the XML and the controls.
					Dispatcher.Invoke(new LoginDel(LoginSuccess));
				}
			}
		}

		#endregion

		#region 窗口加载完成

		/// <summary>
		/// Starts an async GET for the module list; ModelListCallback handles the reply, including
		/// retries.
		/// </summary>
		public void RequestModelList()
		{
			string url = _serverInstance.GetModelURL();
			Command.HttpAsyncRequest(url, "GET", new Command.AsyRequetCallback(ModelListCallback));
		}

		/// <summary>
		/// Runs the startup sequence through Dispatcher.Invoke on the UI thread while the module
		/// list request is still in flight.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Dispatcher.Invoke(new Action(() =>
			{
				//	请求显示游戏列表
				RequestModelList();
				_serverInstance._isOpenFcm = true;
				// On first install, unless the netbar flag is set, asks the SDK for a placed
				// account; if one exists it is saved to the XML and a text file and a launch is
				// attempted at once.
				if(_firstInstall)
				{
					System.Threading.Thread.Sleep(100);
					bool hasFile = false;
					if (!_serverInstance._isNetbar)
					{

						hasFile = _SDKController.GetPlaceAccount();
					}
					_SDKController.SDKReportData("2");
					if(hasFile)
					{
						_xmlRoot.SetAttribute("account", _SDKController._account);
						_xmlRoot.SetAttribute("password", Utils.ProtectPassword(_SDKController._password));
						Utils.SaveAccount("天使之战账号.txt", _SDKController._account, _SDKController._password);
						RefreshAccount();
						StartGame();
					}
				}

				// A remembered-password file for the selected game overrides the XML credentials.
				// IsRemember "true" restores the account and password and ticks the box; any other
				// value writes only the password attribute and unticks it.
				string path = Utils.getPasswordPath(_serverInstance._selectGame);
				if (File.Exists(path))
				{
					using (StreamReader sr = new StreamReader(path))
					{
						String line = sr.ReadToEnd();
						RembPassword rPassWord = JsonConvert.DeserializeObject<RembPassword>(line);
						if (rPassWord.IsRemember == "true")
						{
							_xmlRoot.SetAttribute("account", rPassWord.account);
							_xmlRoot.SetAttribute("password", rPassWord.password);
							RefreshAccount();
							RembPassCheckBox.IsChecked = true;
						}
						else
						{
							_xmlRoot.SetAttribute("password", rPassWord.password);
							RefreshAccount();
							RembPassCheckBox.IsChecked = false;
						}
					}
					
				}
			}));
		}

		/// <summary>
		/// Same persistence as LoginSuccess, used as the registration dialog callback.
		/// </summary>
		private void RegisterSuccess()
		{
			_xmlRoot.SetAttribute("account", _SDKController._account);
			_xmlRoot.SetAttribute("password", Utils.ProtectPassword(_SDKController._password));
			LoginBack();
		}

		/// <summary>
		/// Copies the saved credentials into the login boxes only when both attributes exist,
		/// unprotecting the stored password.
		/// </summary>
		private void RefreshAccount()
		{
			if (_xmlRoot.HasAttribute("account") && _xmlRoot.HasAttribute("password"))
			{
				AccountBox.Text = _xmlRoot.GetAttribute("account");
				PasswordBox.Password = Utils.UnprotectPassword(_xmlRoot.GetAttribute("password"));
			}
		}

		private void RefreshServer()
		{
		}

		public void ShowGameList(ModelList modList)
		{
		}

		
		private void CheckBox_RembPass(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// On HTTP 200 the body is decoded and parsed into the module list, the current game is
		/// chosen, and the list and game refresh are dispatched to the UI thread. A parse failure
		/// offers a manual retry.
		/// </summary>
		private void ModelListCallback(object asyObj, string respStr, int statusCode, System.Net.WebException webEx)
		{
			if (statusCode == 200)
			{
				try
				{
					_serverInstance._modelList = JsonConvert.DeserializeObject<ModelList>(Utils.decodeServerInfo(respStr));
					_serverInstance._modResVer = _serverInstance._modelList.resVer;
					// Falls back to modData[0], so an empty module list throws here and ends in
					// the retry prompt.
					if (_xmlRoot.HasAttribute("LastSelectGame"))	_serverInstance._selectGame = _xmlRoot.GetAttribute("LastSelectGame");
					else											_serverInstance._selectGame = _serverInstance._modelList.modData[0].id;
					
					_serverInstance.RefreshRealName(_serverInstance._selectGame);
					
					Dispatcher.Invoke(new Action(() =>
					{
						ShowGameList(_serverInstance._modelList);
						RefreshGame();
					}));
				}
				catch (Exception ex)
				{
					if (System.Windows.Forms.MessageBox.Show(ex.Message, "提示ModList", MessageBoxButtons.RetryCancel) == System.Windows.Forms.DialogResult.Retry)
						RequestModelList();
				}
			}
			else
			{
				// Non-200 replies retry silently while the counter is 0 or 1, and on any odd
				// count; even counts from 2 ask the user. Trace: 0 and 1 auto-retry, 2 prompts, a
				// Retry makes it 3, which auto-retries to 4, and 4 prompts again.
				if (_serverInstance._retryModTims < 2 || _serverInstance._retryModTims % 2 == 1)
				{
					_serverInstance._retryModTims++;
					RequestModelList();
				}
				else
				{
					DialogResult result = System.Windows.Forms.MessageBox.Show(webEx.Message, "提示ModList", MessageBoxButtons.RetryCancel);
					if (result == System.Windows.Forms.DialogResult.Retry)
					{
						_serverInstance._retryModTims++;
						RequestModelList();
					}
					
				}
			}
		}

		#endregion

		#region 游戏服务器相关

		//	刷新游戏
		private void RefreshGame()
		{
			RequestGameVersion(_serverInstance._selectGame);
			RequestImage(_serverInstance._selectGame);
			RequestNotice(_serverInstance._selectGame);
			InitResolution();
			_pageIndex = 0;
			ShowPage();
			
			_serverInstance.RefreshRealName(_serverInstance._selectGame);
			RefreshAccount();
		}
		/// <summary>
		/// Finds or creates the game's XML element and maps its saved Resolution string to a
		/// 1-based index into Utils.getResolutionTable(); a match at array position 2 gives index
		/// 3.
		/// </summary>
		private void InitResolution()
		{
			XmlElement xe = _xmlRoot.SelectSingleNode(_serverInstance.GetXmlName(_serverInstance._selectGame)) as XmlElement;
			if(xe == null)
			{
				xe = _xmlDoc.CreateElement(_serverInstance.GetXmlName(_serverInstance._selectGame));
				_xmlRoot.AppendChild(xe); 
			}
			int defaultIndex = _serverInstance._resolutionIndex;
			string[] resolutionTable = Utils.getResolutionTable();
			if (xe.HasAttribute("Resolution"))
			{
				string resolution = xe.GetAttribute("Resolution");
				for (int i = 0; i < resolutionTable.Count(); i++)
				{
					if (resolutionTable[i] == resolution)
					{
						defaultIndex = (i + 1);
						break;
					}
				}
			}
			// An unset or unmatched value keeps the controller's current index; if that is below
			// 1, Utils picks a default. The result is clamped to at least 1 so later index-1
			// lookups are never negative.
			if (defaultIndex < 1)
			{
				defaultIndex = Utils.GetDefaultResolutionIndex();
			}
			defaultIndex = Math.Max(defaultIndex, 1);
			_serverInstance._resolutionIndex = defaultIndex;
			RefreshResolution();
		}
		/// <summary>
		/// Looks up the table entry for the current 1-based index, which must be at least 1.
		/// </summary>
		private void RefreshResolution()
		{
			string[] resolutionTable = Utils.getResolutionTable();
			string str = resolutionTable[_serverInstance._resolutionIndex - 1];
		}

		//	请求游戏版本
		public void RequestGameVersion(string gameId)
		{
			//	先验证游戏有没有修复文件下载，并获取最新游戏版本
			bool isOk = true;
			// The URL returned for the game is stored directly as the remote version string; empty
			// means no version is available.
			string url = _serverInstance.GetGameVersion(gameId);
			isOk = !string.IsNullOrEmpty(url);
			if (isOk)
			{
				try
				{
					_serverInstance._gameVersion = new GameVersion();
					_serverInstance._gameVersion.version = url;
					_serverInstance._localGameVersion = Utils.getLocalGameVersion(_serverInstance._selectGame);
					// _needUpdate is recomputed only when a local version exists; otherwise it
					// keeps its previous value.
					_needDownload = Command.CheckDownload(_serverInstance._selectGame);
					if(_serverInstance._localGameVersion != null)
						_needUpdate = Command.CheckUpdate(_serverInstance._localGameVersion.version, _serverInstance._gameVersion.version);
					RefreshUpdatePanel();
					// A pending download or update starts here at once, without any user action.
					if(_needDownload || _needUpdate)	DownloadOrStart();
				}
				catch (Exception ex)
				{
					System.Windows.MessageBox.Show(ex.Message, "提示GameVersion");
				}
			}
			else
			{
				System.Windows.MessageBox.Show(url, "提示GameVersion");
			}
		}

		#endregion

		#region 检查游戏/启动器更新，下载游戏，启动游戏

		/// <summary>
		/// Returns an empty string when a launch may proceed, or else a message. Outside first
		/// install and active downloads, a pending update or a missing start executable overwrites
		/// any earlier message, because that check is not part of the else-if chain.
		/// </summary>
		private string CheckStartGame()
		{
			string err = "";
			string gameName = _serverInstance.GetGameName(_serverInstance._selectGame);
			if (_serverInstance._selectGame.Length < 1) err = "请选择游戏";
			else if(_startGame != null && _startGame.Length > 0 && new List<Process>(Process.GetProcessesByName(_startGame)).Count > 0) err = "已经有游戏在运行了";
			else if(!_SDKController.CheckToken() && !CheckAccount(false)) err = "请先登陆";
			if(!_firstInstall && !_downloading)
			{
				if(_serverInstance.CheckGameUpdate(_serverInstance._selectGame))
					err = "请先更新游戏";
				string gameStartPath = Utils.getGameStartPath(_serverInstance._selectGame, gameName);
				if(!File.Exists(gameStartPath))	err = "请先下载游戏";
			}
			return err;
		}

		/// <summary>
		/// Returns true when a launch must wait: during any download, or on first install with a
		/// download or update pending. It then hides this window behind one lazily created progress
		/// window.
		/// </summary>
		private bool CheckLuncherUpdateOrDown()
		{
			if((_firstInstall && (_needDownload || _needUpdate) || _downloading))
			{
				if(progressWindow == null)
				{
					progressWindow = new ProgressWindow_norvefen();
					progressWindow.Owner = this;
					this.Hide();
					progressWindow.Show();
				}
				try
				{
					this.WindowState = WindowState.Minimized;
				}
				catch (Exception)
				{
				}
				return true;
			}
			return false;
		}

		//	启动游戏
		private void StartGame(bool showTips = false)
		{
			string gameName = _serverInstance.GetGameName(_serverInstance._selectGame);
			string gameStartPath = Utils.getGameStartPath(_serverInstance._selectGame, gameName);
			string err = CheckStartGame();
			if (err.Length > 0)
			{
				if (showTips) System.Windows.MessageBox.Show(err, "提示");
			}
			else
			{
				if(CheckLuncherUpdateOrDown())	return;
				// With valid box credentials and no token, AccountLogin runs instead, and its
				// success path returns here through LoginBack.
				if (CheckAccount(false) && !_SDKController.CheckToken())
				{
					AccountLogin();
				}
				else
				{
					// Reverses LoginBack's order: _realName first, falling back to _fcm.
					string realName = _SDKController._realName != null && _SDKController._realName.Length > 0 ? _SDKController._realName : _SDKController._fcm;
					// The launch parameters go to Utils.saveGameConfig, not the command line; the
					// argument array passed to StartProcess holds three null entries.
					JObject jsonParam = new JObject
					{
						{"oper_mode"	,"2"},//进入方式 0：进图 1：查看排行榜 2：开始游戏
						{"gameId"		,_serverInstance._selectGame},
						{"serverId"		,_serverInstance._selectServerId},
						{"whitelist"	,_serverInstance._isWhiteIp ? "1" : "0"},
						{"modlist"		,_serverInstance._url_modInfo},	
						{"pid"			,_serverInstance._channelId},
						{"token"		,_SDKController._token},
						{"userid"		,_SDKController._uid},
						{"agent_id"		,_serverInstance.agent_id},
						{"place_id"		,_serverInstance.place_id},
						{"gid"			,_SDKController.GetGid()},
						{"sessionid"	,_SDKController._sessionid},
						{"quickSDK"		,"1"},
						{"quickSubject"	,Command.GetSDKSubject()},
						{"quickUrl"		,Command.GetSDKUrl()},
						{"name"			,_SDKController._uname},
						{"uuid"			,Utils.GetUUID()},
						{"openid"		,_SDKController._openid},
						{"realName"		,realName},
						{"age"			,_SDKController._age},
						{"bindPhone"	,_SDKController._bindPhone},
						{"ext"			,"42"},
						{"opName"		,"pc9377"},
						{"time"			,_SDKController._regTime},
						{"VersionURL"			,_serverInstance._modelList.VersionURL}
					};
					string[] resolutionTable = Utils.getResolutionTable();
					// An unset index is initialized first so the index-1 lookup points at a valid
					// entry.
					if(_serverInstance._resolutionIndex < 1)	InitResolution();
					string resolution = resolutionTable[_serverInstance._resolutionIndex-1];
					XmlElement xeRoot = _xmlRoot.SelectSingleNode(_serverInstance.GetXmlName(_serverInstance._selectGame)) as XmlElement;
					if(xeRoot == null)
					{
						xeRoot = _xmlDoc.CreateElement(_serverInstance.GetXmlName(_serverInstance._selectGame));
						_xmlRoot.AppendChild(xeRoot);
					}
					// The per-game element records the last server and resolution, and the whole
					// document is saved before launch.
					xeRoot.SetAttribute("LastLoginServer", _serverInstance._selectServerId);
					xeRoot.SetAttribute("Resolution", resolution);
					// Set before the launch so that a later CheckStartGame can detect the running
					// process.
					_startGame = gameName;
					try
					{
						_xmlDoc.Save(Utils.getUserDataPath());
					}
					catch (Exception) { }

					try
					{
						Utils.saveGameConfig(jsonParam);
					}
					catch (Exception) { }
					JObject passwordJson;
					// Account and password are written only when the remember box is ticked;
					// otherwise an entry with blank fields and IsRemember "false" replaces the
					// previous one.
					if (RembPassCheckBox.IsChecked == true && PasswordBox.Password != null && AccountBox.Text != null)
					{
						passwordJson = new JObject
						{
							{"gameId"		,_serverInstance._selectGame},
							{"account"		,AccountBox.Text},
							{"password"		,PasswordBox.Password},
							{"IsRemember"	,"true"}
						};
					}
					else
					{
						passwordJson = new JObject
						{
							{"gameId"		,_serverInstance._selectGame},
							{"account"		,""},
							{"password"		,""},
							{"IsRemember"	,"false"}
						};
					}
					
					try
					{
						Utils.savePassword(passwordJson);
					}
					catch (Exception) { }
					string[] arg = new string[3];
					try
					{
						// A failed start returns before the install report, minimizing and logout.
						Command.StartProcess(gameStartPath, arg);
					}
					catch (Exception ex)
					{
						// 首次安装时登录后会先于下载走到这里，不提示，等下载完成后再启动
						if (!_firstInstall)	System.Windows.MessageBox.Show(ex.Message, "提示");
						return;
					}

					try
					{
						if (_firstInstall)	_SDKController.ReportData((int)SDKReportType.successNormalInstall);
					}
					catch (Exception) { }
					ShowPage();
					try
					{
						this.WindowState = WindowState.Minimized;
					}
					catch (Exception) { }
					// After a successful launch the SDK Logout is called and the login boxes are
					// refilled from the XML.
					_SDKController.Logout();
					RefreshAccount();
				}
			}
		}

		/// <summary>
		/// A full download to &lt;game&gt;.zip.tmp under the game path takes priority over an
		/// incremental update; with neither pending, the game starts.
		/// </summary>
		private void DownloadOrStart()
		{
			if (_needDownload)
			{
				string url = _serverInstance.GetGameUrl(_serverInstance._selectGame);
				string gamePath = Utils.getGamePath();
				string filePath = gamePath + _serverInstance._selectGame + ".zip.tmp";
				string saveFilePath = Utils.getGameFilePath(_serverInstance._selectGame);
				Command.RenameFontFile(_serverInstance._selectGame);
				DownloadHttpFile(url, filePath, saveFilePath, _serverInstance._selectGame);
			}
			else if(_needUpdate)
			{
				string url = _serverInstance.GetUpdateUrl(_serverInstance._selectGame);
				string filePath = _serverInstance.GetUpdatePath(_serverInstance._selectGame);
				string saveFilePath = Utils.getGameFilePath(_serverInstance._selectGame);
				DownloadHttpFile(url, filePath, saveFilePath, _serverInstance._selectGame);
			}
			else
			{
				StartGame();
			}
		}

		public delegate void OnDownloadBegin(long value);
		public delegate void ProgressBarSetter(long value);

		public delegate void DownloadCompletedAction(string filePath, string gamePath, string gameId);
		/// <summary>
		/// Allows one download at a time; a call while _downloading shows a notice and does
		/// nothing. Otherwise it creates the target directory, kills every running process of that
		/// game and passes the three callbacks to Command.DownloadHttpFile.
		/// </summary>
		public void DownloadHttpFile(string http_url, string filePath, string gamePath, string gameId)
		{
			if (_downloading)
			{
				System.Windows.MessageBox.Show("正在下载，请稍后", "提示");
			}
			else
			{
				_downloading = true;
				string path = System.IO.Path.GetDirectoryName(filePath);
				if (!System.IO.Directory.Exists(path))
				{
					System.IO.Directory.CreateDirectory(path);
				}

				string processName = _serverInstance.GetGameName(gameId);
				foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(processName))
				{
					p.Kill();
				}
				Command.DownloadHttpFile(http_url,_firstInstall, filePath, gamePath, gameId, this, new OnDownloadBegin(DownloadBegin), new ProgressBarSetter(SetProgressBar), new DownloadCompletedAction(DownloadCompletedHandler));
			}
		}

		/// <summary>
		/// Gets the total size, restarts the progress timer and resets the bar to 0 of that size.
		/// </summary>
		public void DownloadBegin(long value)
		{
			ShowQuickProgress();
			downSizeMax = value;
			curDownSize = 0;
			if(progressWindow != null)
			{
				progressWindow.Value = 0;
				progressWindow.Maximum = value;
			}
		}

		/// <summary>
		/// Puts back the maximum if it differs from downSizeMax, then shows the bytes received over
		/// the total as formatted sizes.
		/// </summary>
		public void SetProgressBar(long value)
		{
			curDownSize = value;
			if(progressWindow != null)
			{
				if(progressWindow.Maximum != downSizeMax)	progressWindow.Maximum = downSizeMax;
				progressWindow.Value = value;
				progressWindow.SetWaitStr(string.Format("加载进度{0}/{1}", Utils.GetFileSize(value), Utils.GetFileSize((long)downSizeMax)));
			}
		}

		/// <summary>
		/// While downloading, each tick only adds _interval ms to _downloadTime.
		/// </summary>
		public void HandleProgressTime(Object myObject, EventArgs myEventArgs)
		{
			if (curDownSize <= 0)
			{
				Random random = new Random();
				_step = random.Next(1, 3);
			}

			// While unzipping, each tick adds (100 - _downloadPercent) * 3 * _interval /
			// _downloadTime. A 10000 ms download gives 10*3*20/10000 = 0.06 per tick, so the last
			// 10 points take about 3.3 s; the bar stops at 98 until UZipSuccess.
			if (_uZiping)
			{
				const double UZIP_PASS = 3;
				// With _downloadTime at 0 the double division gives infinity, so uzip becomes 100
				// and the bar is left unchanged.
				double inc = ((100 - _downloadPercent) * UZIP_PASS * _interval) / _downloadTime;
				double uzip = Math.Min(curDownSize + inc, 100);
				if(progressWindow != null)
				{
					uzip = Math.Min(progressWindow.Value + inc, 100);
					if(uzip <= 98)	progressWindow.Value = uzip;
					progressWindow.SetWaitStr("正 在 资 源 解 压 中,请 稍 后 ... ...");
				}
			}
			else
				_downloadTime += _interval;
		}
		/// <summary>
		/// Resets the measured download time and restarts the tick timer from zero.
		/// </summary>
		private void ShowQuickProgress()
		{
			
			_downloadTime = 0;
			_progresTimer.Stop();
			_progresTimer.Start();
		}

		/// <summary>
		/// Switches the bar to a 0-100 scale at _downloadPercent and enters the unzip phase;
		/// Command.UnzipFile calls UZipSuccess on success.
		/// </summary>
		public void DownloadCompletedHandler(string filePath, string gamePath, string gameId)
		{
			downSizeMax = 100;
			curDownSize = _downloadPercent;
			if(progressWindow != null)
			{
				progressWindow.Maximum = downSizeMax;
				progressWindow.Value = curDownSize;
			}
			_uZiping = true;
			Command.UnzipFile(filePath, gamePath, gameId, this, new UZipSuccessDelegeate(UZipSuccess));
		}

		private delegate void UZipSuccessDelegeate(string gameId);
		/// <summary>
		/// Ends the download and unzip phase, shows and then minimizes this window, closes the
		/// progress window, and rewrites and rereads the local version, which tries to launch.
		/// </summary>
		private void UZipSuccess(string gameId)
		{
			_uZiping = false;
			_downloading = false; 
			Show();
			if(progressWindow != null)
			{
				try
				{
					progressWindow.Close();
					progressWindow = null;
					this.WindowState = WindowState.Minimized;
				}
				catch (Exception)
				{
				}
			}
			// _downloading is already false here, so the StartGame inside RequestLocalVersion is
			// redirected to the progress window only if a first-install download or update is
			// still pending.
			RequestLocalVersion(gameId);
			_downloadTime = 0;
			_progresTimer.Stop();
			if(_firstInstall)	_SDKController.ReportData((int)SDKReportType.updateResourceSuccess);
		}

		/// <summary>
		/// Writes the game's local version record, reloads it and recomputes both flags before
		/// refreshing the version label and starting the game.
		/// </summary>
		public void RequestLocalVersion(string gameId)
		{
			Command.WriteLocalVersion(gameId);
			_serverInstance._localGameVersion = Utils.getLocalGameVersion(_serverInstance._selectGame);
			_needUpdate = Command.CheckUpdate(_serverInstance._localGameVersion.version, _serverInstance._gameVersion.version);
			_needDownload = Command.CheckDownload(_serverInstance._selectGame);
			RefreshUpdatePanel();
			StartGame();
		}
		#endregion

		#region 游戏图片

		/// <summary>
		/// Fetches the banner list and rebuilds the panel only when a list comes back.
		/// </summary>
		public void RequestImage(string gameId)
		{
			string url = _serverInstance.GetImageURL(gameId);
			_imageList = Command.RequestImage(url);
			if( _imageList != null)
				InitImagePanel();
		}
		/// <summary>
		/// Rebuilds the banner images and page dots. Each image uses a cached file named after the
		/// URL's last segment in the game's image folder, or downloads into that file; Tag holds
		/// its index into _imageList.items.
		/// </summary>
		private void InitImagePanel()
		{
			PageImage.Clear();
			ImagePanel.Children.Clear();
			if (_imageList == null || _imageList.items == null) return;
			int maxCount = _imageList.items.Count;
			for (int i = 0; i < maxCount; i++)
			{
				ImageData imgData = _imageList.items[i];
				System.Windows.Controls.Image img = new System.Windows.Controls.Image();
				string url = imgData.flash_url;
				string file = System.IO.Path.GetFileName(url);
				string path = Utils.getImagePath(_serverInstance._selectGame);
				if (!System.IO.Directory.Exists(path))
				{
					System.IO.Directory.CreateDirectory(path);
				}
				string flashPath = path + file;
				if (System.IO.File.Exists(flashPath))
				{
					img.Source = new BitmapImage(new Uri(flashPath));
				}
				else
				{
					Command.DownloadImage(url, flashPath, img, this);
				}
				// Sized from the panel's current rendered size, which is 0 before the first layout
				// pass.
				img.Width = ImagePanel.ActualWidth;
				img.Height = ImagePanel.ActualHeight;
				img.Tag = i;

				ImagePanel.Children.Add(img);
				PageImage.Add(img);
				img.MouseLeftButtonDown += PageImageMouseDown;
				img.MouseMove += PageImageMouseMove;
				img.MouseLeftButtonUp += PageImageMouseUp;
				img.MouseEnter += new System.Windows.Input.MouseEventHandler(TextMouseEnter);
				img.MouseLeave += new System.Windows.Input.MouseEventHandler(TextMouseLeave);
			}
			ImagePagePanel.Children.Clear();
			ImagePagePanel.ColumnDefinitions.Clear();
			// Dots appear only with two or more banners; the dot at _pageIndex uses the 01 image
			// and the rest use 02, the same rule ShowPage applies later.
			if (maxCount > 1)
			{
				for (int i = 0; i < maxCount; i++)
				{
					System.Windows.Controls.Image img = new System.Windows.Controls.Image();
					img.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Resources/9377UI/LoginUI/ImageBtn_16x16_0{0}.png", _pageIndex == i ? 1 : 2)));
					img.Tag = i;
					ColumnDefinition column = new ColumnDefinition();
					ImagePagePanel.ColumnDefinitions.Add(column);
					ImagePagePanel.Children.Add(img);
					//	处理点击事件
					img.MouseLeftButtonDown += PageButtonClick;
					Grid.SetColumn(img, i);
					img.MouseEnter += new System.Windows.Input.MouseEventHandler(TextMouseEnter);
					img.MouseLeave += new System.Windows.Input.MouseEventHandler(TextMouseLeave);
				}
			}
		}

		private void PageImageMouseDown(object sender, MouseButtonEventArgs e)
		{
			_imageStartPoint = e.GetPosition(null);
			_imageMoveState = true;
		}

		private void PageImageMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				Point position = e.GetPosition(null);

				if (Math.Abs(position.X - _imageStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs(position.Y - _imageStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					_imageMoveState = false;
				}
			}
		}

		/// <summary>
		/// Counts a release as a click only if no drag happened and the pointer, measured in the
		/// released element's coordinates, is at least 45 units above ImageScroll's height. The
		/// banner URL then opens only when it parses as absolute http or https.
		/// </summary>
		private void PageImageMouseUp(object sender, RoutedEventArgs e)
		{
			Point position = Mouse.GetPosition(e.Source as FrameworkElement);

			if (!_imageMoveState || ImageScroll.Height - position.Y < 45) return;
			try
			{
				System.Windows.Controls.Image img = (System.Windows.Controls.Image)sender;
				int idx = Convert.ToInt32(img.Tag);
				ImageData imgData = _imageList.items[idx];
				Uri linkUri;
				if (imgData != null
					&& Uri.TryCreate(imgData.flash_url, UriKind.Absolute, out linkUri)
					&& (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
					Process.Start(linkUri.AbsoluteUri);
			}
			catch { }
		}

		/// <summary>
		/// Selects the clicked dot's page, scrolls the banner strip to it and redraws the dots.
		/// </summary>
		private void PageButtonClick(object sender, System.Windows.Input.MouseEventArgs e)
		{
			System.Windows.Controls.Image img = (System.Windows.Controls.Image)sender;
			int index = Convert.ToInt32(img.Tag);
			if(index != _pageIndex)	_pageIndex = index;
			JumpToTargetScrollView();
			ShowPage();
		}

		/// <summary>
		/// Redraws every page dot for the current _pageIndex; with fewer than two banners there are
		/// no dots.
		/// </summary>
		private void ShowPage()
		{
			int maxCount = ImagePagePanel.Children.Count;
			for (int i = 0; i < maxCount; i++)
			{
				System.Windows.Controls.Image img = (System.Windows.Controls.Image)ImagePagePanel.Children[i];
				img.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Resources/9377UI/LoginUI/ImageBtn_16x16_0{0}.png", _pageIndex == i ? 1 : 2)));
			}
		}

		/// <summary>
		/// Shows the local game version, or the remote one when nothing is installed, next to the
		/// module list's currVersion, so _modelList must already be loaded.
		/// </summary>
		private void RefreshUpdatePanel()
		{
			string gameVer = _serverInstance._localGameVersion != null ? _serverInstance._localGameVersion.version : _serverInstance._gameVersion.version;
			TB_VersionInfo.Text = string.Format("Launcher {0} Game {1}", _serverInstance._modelList.currVersion, gameVer);
		}

		#endregion

		#region 游戏公告数据
		/// <summary>
		/// Fetches the notice list and rebuilds the notice stack only when a list comes back.
		/// </summary>
		public void RequestNotice(string gameId)
		{
			string url = _serverInstance.GetNoticeURL(gameId);
			_noticeList = Command.RequestNotice(url);
			if (_noticeList != null)
				RefreshNotice();
		}
		/// <summary>
		/// Each cell's tag is its index, which NoticeClick uses to find the notice URL.
		/// </summary>
		public void RefreshNotice()
		{
			NoticeStack.Children.Clear();
			if (_noticeList == null || _noticeList.items == null) return;
			int maxCount = _noticeList.items.Count;
			if (maxCount < 1) return;
			for (int i = 0; i < maxCount; i++)
			{
				NoticeData noticeData = _noticeList.items[i];
				MuLauncher.Controls.NoticeCell noticeCell = new MuLauncher.Controls.NoticeCell();
				noticeCell.SetText(noticeData.title);
				noticeCell.SetTag(i);
				noticeCell.NoticeText.MouseLeftButtonDown += NoticeClick;
				noticeCell.NoticeText.MouseEnter += new System.Windows.Input.MouseEventHandler(TextMouseEnter);
				noticeCell.NoticeText.MouseLeave += new System.Windows.Input.MouseEventHandler(TextMouseLeave);
				NoticeStack.Children.Add(noticeCell);
			}
		}
		/// <summary>
		/// Maps the current scroll offset through the target image's transform to ImageScroll; the
		/// image's viewport position plus that offset gives its offset in the content, which is
		/// then scrolled to. Errors, such as an index past PageImage, are ignored.
		/// </summary>
		private void JumpToTargetScrollView()
		{
			try
			{
				double xOffset = ImageScroll.ContentHorizontalOffset;
				Point offsetPoint = new Point(xOffset, 0);
				var pTransform = PageImage[_pageIndex].TransformToVisual(ImageScroll);
				Point point = pTransform.Transform(offsetPoint);
				ImageScroll.ScrollToHorizontalOffset(point.X);
			}
			catch { }
		}

		/// <summary>
		/// Opens the module's more-notices URL, or does nothing if the module is not found.
		/// </summary>
		private void Btn_More_Click(object sender, MouseButtonEventArgs e)
		{
			string gameId = _serverInstance._selectGame;
			ModelData mData = _serverInstance.GetModelDataByGame(gameId);
			if (mData == null) return;
			Utils.OpenUrl(mData.noticeMoreURL);
		}

		/// <summary>
		/// The sender must be the notice label whose int Tag was set in RefreshNotice; cast or
		/// index errors are ignored.
		/// </summary>
		private void NoticeClick(object sender, MouseButtonEventArgs e)
		{
			if (_noticeList == null) return;
			int maxCount = _noticeList.items.Count;
			if (maxCount < 1) return;
			try
			{
				System.Windows.Controls.Label label = (System.Windows.Controls.Label)sender;
				int idx = (Int32)label.Tag;
				NoticeData noticeData = _noticeList.items[idx];
				if (noticeData != null)
					Utils.OpenUrl(noticeData.url);
			}
			catch { }
		}

		#endregion

		#region 注册页面

		/// <summary>
		/// The isPhoneRegist flag decides which fields Btn_Send_Click and CheckFormat read.
		/// </summary>
		private void Btn_NormalRegist_Click(object sender, RoutedEventArgs e)
		{
			NormalRegistGrid.Visibility = System.Windows.Visibility.Visible;
			PhoneRegistGrid.Visibility = System.Windows.Visibility.Hidden;
			_SDKController.isPhoneRegist = false;
		}

		private void Btn_PhoneRegist_Click(object sender, RoutedEventArgs e)
		{
			NormalRegistGrid.Visibility = System.Windows.Visibility.Hidden;
			PhoneRegistGrid.Visibility = System.Windows.Visibility.Visible;
			_SDKController.isPhoneRegist = true;
		}

		/// <summary>
		/// Phone mode registers with the phone number as the account plus the SMS code; account
		/// mode sends an empty code. CheckFormat shows its own message on failure.
		/// </summary>
		private void Btn_Send_Click(object sender, RoutedEventArgs e)
		{
			string account = "";
			string code = "";
			if(_SDKController.isPhoneRegist)
			{
				account = PhoneBox.Text;
				code = PhoneCodeBox.Text;
			}
			else
			{
				account = RegistAccountBox.Text;
			}
			string password = RegistPasswordBox.Password;
			string passwordAffirm = PasswordAffirmBox.Password;
			
			if(!CheckFormat())		return;
			JObject jsonParam = new JObject
			{
				{"account", account},
				{"password", password},
				{"passwordAffirm", passwordAffirm},
				{"phoneCode", code},
				{"serverId", _serverInstance._selectServerId}
			};
			bool registSuccess = _SDKController.RequestRegist(jsonParam);
			if(registSuccess)
			{
				// On success the entered credentials go to a text file unless netbar is set, the
				// guidance layer shows the account, the XML stores the SDK's account and protected
				// password, and the form is cleared.
				if(!_serverInstance._isNetbar)
					Utils.SaveAccount("天使之战账号.txt", account, password);
				_SDKController.ReportData((int)SDKReportType.clickSendSms);
				RegistLayerGrid.Visibility = System.Windows.Visibility.Hidden;
				GuidanceLayer.Visibility = System.Windows.Visibility.Visible;
				GuidanceAccount.Text = account;
				_xmlRoot.SetAttribute("account", _SDKController._account);
				_xmlRoot.SetAttribute("password", Utils.ProtectPassword(_SDKController._password));
				RegistAccountBox.Text = "";
				RegistPasswordBox.Password = "";
				PasswordAffirmBox.Password = "";
				PhoneBox.Text = "";
				PhoneCodeBox.Text = "";
				RefreshAccount();
			}
		}

		private void Btn_GuidanceBack_Click(object sender, MouseButtonEventArgs e)
		{
			GuidanceLayer.Visibility = System.Windows.Visibility.Hidden;
			MainLayer.Visibility = System.Windows.Visibility.Visible;
		}

		/// <summary>
		/// Runs mode-specific checks first, then password checks. A password error overwrites a
		/// phone or account error, so with an empty phone and an empty password only the password
		/// prompt appears.
		/// </summary>
		private bool CheckFormat()
		{
			string account = "";
			string phone = "";
			string code = "";
			string password = RegistPasswordBox.Password;
			string passwordAffirm = PasswordAffirmBox.Password;
			string err = "";
			if(_SDKController.isPhoneRegist)
			{
				phone = PhoneBox.Text;
				code = PhoneCodeBox.Text;
				if (phone.Length < 1) err = "请输入手机号";
				else if (phone.Length != 11) err = "手机号长度不对";
				else if (code.Length < 1) err = "请输入短信验证码";
				else if(!Utils.CheckPasswordFormat(code)) err = "短信验证码只能由字母和数字组合";
			}
			else
			{
				account = RegistAccountBox.Text;
				if (account.Length < 1) err = "请输入账号";
				else if(!Utils.CheckRegistAccountFormat(account)) err = "账号只能由字母,下划线和数字组合";
				else if (account.Length < 4 || account.Length > 20) err = "账号长度必须是4-20位";
			}
			
			if (password.Length < 1) err = "请输入密码";
			else if (passwordAffirm.Length < 1) err = "请输入确认密码";
			else if (password != passwordAffirm) err = "两次输入的密码不一样";
			else if(!Utils.CheckPasswordFormat(password)) err = "密码只能由字母和数字组合";
			else if (password.Length < 6 || password.Length > 20) err = "密码长度必须是6-20位";

			if (err.Length > 0) System.Windows.MessageBox.Show(err);
			return err.Length == 0;
		}

		/// <summary>
		/// Rejects typed input that contains any non-digit; text pasted into the box does not raise
		/// this event.
		/// </summary>
		private void PhonePreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			Regex nonDigits = new Regex(@"[^0-9]+");
			e.Handled = nonDigits.IsMatch(e.Text);
		}

		/// <summary>
		/// True only for a non-empty string made entirely of ASCII letters and digits.
		/// </summary>
		public bool CheckAccount(string str)
		{
			Regex reAccount = new Regex(@"^[0-9a-zA-Z]+$");
			return reAccount.IsMatch(str);
		}

		private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			OnChanged();
		}
		private void OnTextChanged(object sender, RoutedEventArgs e)
		{
			OnChanged();
		}

		/// <summary>
		/// Placeholder visibility for every registration field, shared by both OnTextChanged
		/// overloads.
		/// </summary>
		private void OnChanged()
		{
			RegistAccountText.Visibility = RegistAccountBox.Text.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
			RegistPasswordText.Visibility = RegistPasswordBox.Password.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
			PasswordAffirmText.Visibility = PasswordAffirmBox.Password.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
			PhoneText.Visibility = PhoneBox.Text.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
			PhoneCodeText.Visibility = PhoneCodeBox.Text.Length > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
		}
		/// <summary>
		/// Checks only that a phone number was entered before asking the SDK to send a code.
		/// </summary>
		private void Btn_Phone_Click(object sender, RoutedEventArgs e)
		{
			string phone = PhoneBox.Text;
			string err = "";
			if(phone.Length < 1)	err = "请输入手机号";
			if (err.Length > 0)
			{
				System.Windows.MessageBox.Show(err);
			}
			else
				_SDKController.GetPhoneCode(phone);
		}
		#endregion

		/// <summary>
		/// Hides the registration layer and shows the main login layer again.
		/// </summary>
		private void Btn_RegistClose_Click(object sender, MouseButtonEventArgs e)
		{
			RegistLayerGrid.Visibility = System.Windows.Visibility.Hidden;
			MainLayer.Visibility = System.Windows.Visibility.Visible;
		}
	}
}
