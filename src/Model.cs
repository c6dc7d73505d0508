/*
 * Drives a WPF tool that writes a UDF disc image onto a USB drive. It keeps a bindable list of
 * connected USB drives larger than 7 GiB, which is rebuilt whenever Windows reports a device
 * arrival or removal, and it exposes status, progress and language choices to the UI through
 * property-change notifications. After the user confirms, Burn runs a fixed sequence: removable
 * check, image check, NTFS format, then a file-by-file copy out of the image. Between steps it
 * checks that the same drive is still selected and that Cancel has not been called. After the
 * copy, setup languages are read from the drive's LocaleSet folder, and CopyAutounattendedXML can
 * copy the chosen language's answer file to the drive root.
 */
using ELLocalization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using DiscUtils;
using DiscUtils.Udf;

namespace ESPU
{
	class Model : INotifyPropertyChanged
	{
		// references
		private MyLocalization locals;

		// singleton
		private static Model model;
		/// <summary>
		/// Creates the single instance on first call. The constructor reads Application.Current and
		/// hooks its MainWindow, so the first call must come after the main window exists.
		/// </summary>
		public static Model GetInstance()
		{
			if (model == null) model = new Model();
			return model;
		}

		private Model()
		{
			// FindResource throws if no "LDict" resource is defined, so construction fails without
			// it.
			locals = (MyLocalization)Application.Current.FindResource("LDict");

			DriveList = new ObservableCollection<USBDriveInfo>();
			SetupUILanguages = new ObservableCollection<MyCultureInfo>();

			// FillDrivesList is async void and is not awaited, so DriveList and CurrentDrive fill
			// in later, after the constructor has returned.
			FillDrivesList();
			SetHook();
		}

		// Factory
		private Dictionary<string, string> GetISOOptions()
		{
			// Downloads the services XML, takes the first service element whose name attribute
			// matches, and maps each resource's id attribute to its url attribute. For example,
			// resource id="a" url="b" gives the entry {"a": "b"}. Any failure returns null,
			// including network errors, a missing element or attribute, or a duplicate id, which
			// makes ToDictionary throw. An empty result also returns null. The .Result call blocks
			// the calling thread until the download ends.
			try
			{
				var url = "http://vendor.example/services";
				var xmlstr = client.GetStringAsync(url).Result;
				var doc = XDocument.Parse(xmlstr);
				var elservices = doc.Element("services");
				var elservice = elservices.Elements("service").First(s => s.Attribute("name").Value == "ElBrailleSystem");
				var elresources = elservice.Element("resources").Elements("resource");
				var isoOptions = elresources.ToDictionary(elk => elk.Attribute("id").Value, elv => elv.Attribute("url").Value);
				return isoOptions.Count == 0 ? null : isoOptions;
			}
			catch (Exception)
			{
				return null;
			}
		}
		/// <summary>
		/// Returns the HTTP status code and puts the response body in buffer. A protocol error
		/// returns its status code with buffer left null. Any other WebException returns 0.
		/// </summary>
		private static int GetLicFile(string requeststr, out byte[] buffer)
		{
			buffer = null;
			try
			{
				WebRequest req = WebRequest.Create(requeststr);
				WebResponse resp = req.GetResponse();
				// ContentLength is used only as the starting capacity; when the length is unknown,
				// 20000 bytes is used instead.
				MemoryStream ms = new MemoryStream(resp.ContentLength > 0 ? (int)resp.ContentLength : 20000);
				using (Stream stream = resp.GetResponseStream()) { stream.CopyTo(ms); }
				buffer = ms.ToArray();
				ms.Close();
				int status = (int)((HttpWebResponse)resp).StatusCode;
				resp.Close();
				return status;
			}
			catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError)
			{
				HttpWebResponse response = (HttpWebResponse)e.Response;
				return (int)response.StatusCode;
			}
			catch (WebException)
			{
				return 0;
			}
		}
		/// <summary>
		/// Returns the response body whatever the status code, because the status is never checked.
		/// </summary>
		public static async Task<string> GetUrltoHtml(string url)
		{
			using (var client = new HttpClient())
			{
				var response = await client.GetAsync(url);
				return await response.Content.ReadAsStringAsync();
			}
		}

		// Properties
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			// Copying the delegate to a local means the null check and the call use the same
			// handler, even if a subscriber detaches in between.
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		Statuses status;
		public Statuses Status { get => status; set { status = value; OnPropertyChanged("Status"); } }

		public ObservableCollection<USBDriveInfo> DriveList { get; set; }

		USBDriveInfo currentDrive;
		public USBDriveInfo CurrentDrive { get => currentDrive; set { currentDrive = value; OnPropertyChanged("CurrentDrive"); } }

		public ObservableCollection<MyCultureInfo> SetupUILanguages { get; set; }

		MyCultureInfo selectedSetupUILanguage;
		public MyCultureInfo SelectedSetupUILanguage { get => selectedSetupUILanguage; set { selectedSetupUILanguage = value; OnPropertyChanged("SelectedSetupUILanguage"); } }

		string arch;
		public string Arch { get => arch; set { arch = value; OnPropertyChanged("Arch"); } }

		double progressPosition;
		public double ProgressPosition { get => progressPosition; set { progressPosition = value; OnPropertyChanged("ProgressPosition"); } }

		string isoPath;
		public string IsoPath { get => isoPath; set { isoPath = value; OnPropertyChanged("IsoPath"); } }

		Dictionary<string, string> _ISOOptions;
		public Dictionary<string, string> ISOOptions
		{
			get
			{
				// A failed fetch leaves _ISOOptions null, so the next read tries the download
				// again.
				if (_ISOOptions == null) { _ISOOptions = GetISOOptions(); }
				return _ISOOptions;
			}
		}

		// methods
		public void FillSysLangFromXML()
		{
			XmlDocument doc = new XmlDocument();
			using (Stream stream = Application.GetResourceStream(new Uri("pack://application:,,,/ESPU;component/SetupUILanguages.xml")).Stream)
			{
				doc.Load(stream);
			}

			// A child with a name attribute is taken as a culture name. Otherwise its
			// threeLetterName is matched, ignoring case, against specific cultures first and then
			// neutral cultures. Children that match neither are skipped.
			for (int i = 0; i < doc.DocumentElement.ChildNodes.Count; i++)
			{
				var attrib = doc.DocumentElement.ChildNodes[i].Attributes.GetNamedItem("name");
				if (attrib != null)
				{
					SetupUILanguages.Add(new MyCultureInfo(attrib.Value));
				}
				else
				{
					attrib = doc.DocumentElement.ChildNodes[i].Attributes.GetNamedItem("threeLetterName");
					if (attrib != null && System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures).Any(c => c.ThreeLetterWindowsLanguageName.ToLower() == attrib.Value.ToLower()))
					{
						SetupUILanguages.Add(new MyCultureInfo(System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures).Where(c => c.ThreeLetterWindowsLanguageName.ToLower() == attrib.Value.ToLower()).First().Name));
					}
					else if (attrib != null && System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures).Any(c => c.ThreeLetterWindowsLanguageName.ToLower() == attrib.Value.ToLower()))
					{
						SetupUILanguages.Add(new MyCultureInfo(System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures).Where(c => c.ThreeLetterWindowsLanguageName.ToLower() == attrib.Value.ToLower()).First().Name));
					}
					else
					{
						// do nothing
					}
				}
			}

			// Selection prefers the current UI language, then en-US, then the first entry. First
			// throws if no language was loaded.
			if (SetupUILanguages.Contains(locals.CurrentLanguage)) SelectedSetupUILanguage = new MyCultureInfo(locals.CurrentLanguage.Name);
			else if (SetupUILanguages.Contains(new MyCultureInfo("en-US")))  SelectedSetupUILanguage = new MyCultureInfo("en-US");
			else SelectedSetupUILanguage = SetupUILanguages.First();
		} 
		public void FillSysLangFromLocaleSetFolder()
		{
			SetupUILanguages.Clear();
			// Each subfolder is expected to carry a three-letter Windows language name, for
			// example ENU, which resolves to en-US.
			string LSPath = $@"{CurrentDrive.VolumeLetter}\LocaleSet";
			// Returning here leaves the list empty but does not change SelectedSetupUILanguage.
			if (!Directory.Exists(LSPath)) return;
			string[] supportedCultures = Directory.GetDirectories(LSPath);
			foreach (var culturepath in supportedCultures)
			{
				try
				{
					DirectoryInfo dirinfo = new DirectoryInfo(culturepath);
					// A folder name that matches no specific culture makes First throw; the catch
					// below skips that folder.
					SetupUILanguages.Add(new MyCultureInfo(System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures).Where(c => c.ThreeLetterWindowsLanguageName.ToLower() == dirinfo.Name.ToLower()).First().Name));
				}
				catch (Exception) { }
			}
			if (SetupUILanguages.Count == 0)
			{
				SelectedSetupUILanguage = null;
			}
			else
			{
				// A selection the user made earlier is kept if the drive still offers it.
				if (SelectedSetupUILanguage != null && SetupUILanguages.Contains(SelectedSetupUILanguage)) return;

				if (SetupUILanguages.Contains(locals.CurrentLanguage)) SelectedSetupUILanguage = new MyCultureInfo(locals.CurrentLanguage.Name); 
				else if (SetupUILanguages.Contains(System.Globalization.CultureInfo.GetCultureInfo("en-US"))) SelectedSetupUILanguage = new MyCultureInfo("en-US");
				else SelectedSetupUILanguage = SetupUILanguages.First();
			}
		}
		public void CopyAutounattendedXML()
		{
			// Needs both CurrentDrive and SelectedSetupUILanguage to be set. The copy overwrites
			// any autounattend.xml already at the drive root.
			string autounattendedsrc = $@"{CurrentDrive.VolumeLetter}\LocaleSet\{SelectedSetupUILanguage.ThreeLetterWindowsLanguageName}\autounattend.xml";
			if (!File.Exists(autounattendedsrc)) throw new Exception($"Source autounattend.xml does not exist by path: {autounattendedsrc}");
			File.Copy(autounattendedsrc, $@"{CurrentDrive.VolumeLetter}\autounattend.xml", true);
		}
		private async void FillDrivesList()
		{
			// The device ID is saved before the rescan so that the same drive can be selected
			// again afterwards.
			var tempPNPDeviceID = CurrentDrive?.PNPDeviceID;
			await Task.Run(() => 
			{ 
				var templist = USBDriveInfo.GetUSBDevices().ToList();
				// DriveList is bound to the UI, so it is changed only on the dispatcher thread,
				// while the scan itself runs on the thread pool.
				Application.Current.Dispatcher.Invoke(() =>
				{
					DriveList.Clear();
					// Capacity is converted to GiB, and only drives above 7 GiB are kept. For
					// example, 8,000,000,000 bytes is about 7.45 GiB and is kept, while a 4 GiB
					// drive is dropped.
					foreach (var item in templist.Where(d => (d.Capacity/(1024.00*1024*1024)) > 7))
					{
						Application.Current.Dispatcher.Invoke(() =>
						{
							DriveList.Add(item);
						});
					}
				});
			});
			// Keeps the previous drive if it is still present, otherwise picks the first drive,
			// and sets null when no drive is left.
			if (DriveList.Count > 0 && (tempPNPDeviceID == null || !DriveList.Any(d => d.PNPDeviceID == tempPNPDeviceID))) CurrentDrive = DriveList.First();
			else if (DriveList.Count > 0 && DriveList.Any(d => d.PNPDeviceID == tempPNPDeviceID)) CurrentDrive = DriveList.Where(d => d.PNPDeviceID == tempPNPDeviceID).First();
			else CurrentDrive = null;
		}
		private void SetHook()
		{
			// Hooks the main window's message loop and registers that window for USB device
			// notifications, so device changes reach DeviceChangeHwndHandler.
			HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(Application.Current.MainWindow).Handle);
			source.AddHook(new HwndSourceHook(DeviceChangeHwndHandler));
			UsbNotification.RegisterUsbDeviceNotification(source.Handle);
		}
		private IntPtr DeviceChangeHwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			if (msg == UsbNotification.WmDevicechange)
			{
				switch ((int)wparam)
				{
					// Both removal and arrival rebuild the drive list. Because FillDrivesList is
					// not awaited, the hook returns at once.
					case UsbNotification.DbtDeviceremovecomplete:
						FillDrivesList();
						break;
					case UsbNotification.DbtDevicearrival:
						FillDrivesList();
						break;
				}
			}
			// Leaving handled false lets other hooks and default processing still see the message.
			handled = false;
			return IntPtr.Zero;
		}

		/// <summary>
		/// currentBytes and totalBytes carry copy progress inside CopyIsoFile. cancelFlag is set by
		/// Cancel and polled by Burn between steps and by the copy loop after every chunk.
		/// </summary>
		long currentBytes = 0;
		long totalBytes = 0;
		bool cancelFlag = false;
		public async void Burn()
		{
			cancelFlag = false;
			ProgressPosition = 0;

			// burnDrive keeps the drive chosen at the start. FillDrivesList can replace
			// CurrentDrive during a device change, and the checks below compare against burnDrive
			// to stop the burn if that happens.
			var burnDrive = CurrentDrive;

			if (CurrentDrive != null && !string.IsNullOrEmpty(IsoPath))
			{
				if (MessageBox.Show(string.Format(locals.Dict["WarningMessage"], CurrentDrive.DisplayName), "", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
				{
					try
					{
						if (!CheckForRemovable()) throw new Exception("Selected drive is NOT removable!");

						if (CurrentDrive == null || !burnDrive.Equals(CurrentDrive)) throw new Exception(string.Format(locals.Dict["DriveDisconnectedErrorMessage"], burnDrive.DisplayName));
						// Cancellation travels as an exception carrying this exact message; the
						// catch below recognises it and shows no dialog for it.
						if (cancelFlag) throw new Exception($"Canceled By User");

						try
						{
							Status = Statuses.Mounting;

							await Task.Run(() => 
							{
								// A file that cannot be opened, or one that is not UDF, throws
								// here. The handler then replaces the error with the localized
								// mounting message.
								if (!CheckIsoFile(IsoPath)) throw new Exception();
							});
						}
						catch (Exception)
						{
							throw new Exception(locals.Dict["ImageMountingErrorMessage"]);
						}

						if (CurrentDrive == null || !burnDrive.Equals(CurrentDrive)) throw new Exception(string.Format(locals.Dict["DriveDisconnectedErrorMessage"], burnDrive.DisplayName));
						if (cancelFlag) throw new Exception($"Canceled By User");

						await Task.Run(() => { FormatDrive(); });

						if (CurrentDrive == null || !burnDrive.Equals(CurrentDrive)) throw new Exception(string.Format(locals.Dict["DriveDisconnectedErrorMessage"], burnDrive.DisplayName));
						if (cancelFlag) throw new Exception($"Canceled By User");

						await Task.Run(() => { CopyIsoFile(IsoPath, CurrentDrive.VolumeLetter + "\\"); });

						if (CurrentDrive == null || !burnDrive.Equals(CurrentDrive)) throw new Exception(string.Format(locals.Dict["DriveDisconnectedErrorMessage"], burnDrive.DisplayName));
						if (cancelFlag) throw new Exception($"Canceled By User");

						Status = Statuses.CopyComplete;
						FillSysLangFromLocaleSetFolder();

						// With no LocaleSet languages the burn is finished; otherwise Status stays
						// CopyComplete.
						if (SetupUILanguages.Count == 0) Status = Statuses.AllDone;
					}
					catch (Exception ex)
					{
						if (ex.Message != $"Canceled By User") MessageBox.Show(ex.Message, locals.Dict["ErrorMessageTitleText"], MessageBoxButton.OK, MessageBoxImage.Error);
						Status = Statuses.Ready;
					}
				}
			}
		}
		/// <summary>
		/// The stream is closed in finally, even when opening the file or Detect throws.
		/// </summary>
		private bool CheckIsoFile(string sIsoFile)
		{
			Stream inStream = null;

			try
			{
				inStream = new FileStream(sIsoFile, FileMode.Open, FileAccess.Read);

				return UdfReader.Detect(inStream);
			}
			finally
			{
				if (inStream != null)
				{
					inStream.Close();
				}
			}
		}
		private void CopyIsoFile(string sIsoFilePath, string destinationPath)
		{
			using (Stream inStream = new FileStream(sIsoFilePath, FileMode.Open, FileAccess.Read))
			{
				if (!UdfReader.Detect(inStream))
				{
					throw new NotSupportedException();
				}

				Status = Statuses.Copy;
				currentBytes = 0;
				// Progress is measured against the size of the whole image file, not the size of
				// the files inside it. Because of that, it can stay below 100 until the final
				// assignment after the loop.
				totalBytes = inStream.Length;

				DiscFileSystem fileSystem = new UdfReader(inStream);

				ProgressPosition = 0;

				// All files in the image are listed up front. Folders are created on the drive as
				// each file needs them, and every file is copied in 1 MiB chunks through one
				// reused buffer.
				DiscUtils.DiscFileInfo[] files = fileSystem.Root.GetFiles("*.*", SearchOption.AllDirectories);
				byte[] buffer = new byte[1024 * 1024];
				for (int i = 0; i < files.Length; i++)
				{
					DiscFileInfo fileInfo = files[i];

					string currentDestinationPath = Path.Combine(destinationPath, fileInfo.FullName);
					string path = Path.GetDirectoryName(currentDestinationPath);
					if (!Directory.Exists(path)) Directory.CreateDirectory(path);

					using (Stream source = fileInfo.Open(FileMode.Open, FileAccess.Read))
					{
						using (Stream dest = File.OpenWrite(currentDestinationPath))
						{
							int readBytes = 0;

							while ((readBytes = source.Read(buffer, 0, buffer.Length)) > 0)
							{
								currentBytes += readBytes;
								// Example: with totalBytes 4,000,000,000 and currentBytes
								// 1,000,000,000, percent is 25.0.
								var percent = Math.Round(Convert.ToDouble(currentBytes) * 100 / totalBytes, 1);
								// The position is updated only after a rise of at least 0.1, which
								// limits the number of property-change notifications.
								if (percent - ProgressPosition >= 0.1) { ProgressPosition = percent; }
								dest.Write(buffer, 0, readBytes);

								// Cancel takes effect after the current chunk; the file copied so
								// far stays on the drive.
								if (cancelFlag)
								{
									ProgressPosition = 0;
									dest.Close();
									source.Close();
									inStream.Close();
									return;
								}
							}
						}
					}
				}
			}
			if (!cancelFlag) ProgressPosition = 100;
		}
		private bool CheckForRemovable()
		{
			var removableDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable);

			// True only when some removable drive's root name contains the volume letter, for
			// example "E:" within "E:\".
			if (removableDrives != null && removableDrives.Count() > 0 && removableDrives.Any(d => d.Name.Contains(CurrentDrive.VolumeLetter))) return true;
			else return false;
		}
		public void Cancel()
		{
			// This only sets the flag; Burn and CopyIsoFile stop at their next check of it.
			cancelFlag = true;
		}
		private void FormatDrive()
		{
			try
			{
				Status = Statuses.Format;

				ProcessStartInfo psi = new ProcessStartInfo();
				// The letter is joined directly to the switches, giving for example "E:/Y /FS:NTFS
				// /V:EBS /Q": a quick NTFS format labelled EBS, with /Y skipping the confirmation
				// prompt.
				psi.Arguments = CurrentDrive.VolumeLetter + @"/Y /FS:NTFS /V:EBS /Q";
				psi.FileName = "format";
				psi.UseShellExecute = true;
				psi.CreateNoWindow = true;
				psi.WindowStyle = ProcessWindowStyle.Hidden;
				psi.ErrorDialog = true;
				// Blocks the worker thread until format exits. Only a failure to start the process
				// reaches the catch below.
				Process.Start(psi).WaitForExit();
			}
			catch (Exception e)
			{
				throw new Exception("Format drive failed." + Environment.NewLine + e.ToString());
			}

			Status = Statuses.Ready;
		}
		/// <summary>
		/// Shared by GetISOOptions, so one HttpClient is reused across calls.
		/// </summary>
		private static readonly HttpClient client = new HttpClient(new HttpClientHandler() { MaxConnectionsPerServer = 100 });
	}
}
