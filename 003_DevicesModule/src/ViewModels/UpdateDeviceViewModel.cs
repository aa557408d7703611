/*
 * Drives the device firmware update screen. Kickoff creates a programmer for the connected device
 * and starts it with callbacks that feed step progress, overall progress and total data size into
 * bindable properties. The programmer's events then decide which dialog flag is true. The run
 * pauses when burn or read steps appear until the user agrees through Update, or until bootloader
 * recovery gets a part number through Recover. ResetUIDialogs is the shared step that clears the
 * dialog flags before a new view is raised. Success, failure and unsupported endings queue
 * disposal of the programmer, and success also publishes a completion event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Common;
using Common.Interfaces;
using Devices.Common.Interfaces;
using Devices.Communication.Toolkit.DeviceProgrammer;
using DevicesModule.Interfaces;
using DevicesModule.Models;
using Infrastructure;
using Microsoft.Practices.Prism.Events;
using Vigilante.Core.Events.Update;
using WindowsCommon;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace DevicesModule.ViewModels
{
    [Export]
    class UpdateDeviceViewModel : PrismBurnViewModel, IDockableContent, IDisposable
    {
        #region Private Variables

        private IDI DI;
        IEventAggregator Eventor;        
        /// <summary>
        /// Backing field for Programmer. Assign through the property so the event handlers move
        /// from the old instance to the new one.
        /// </summary>
        INotifyProgrammer programmer;
        private bool Disposed;

        private int _OverallProgress;
        private int progress;

        /// <summary>
        /// Set by Update, or by a resume that reports running, and cleared by Reset. While it is
        /// false, BuildStepsAdded pauses the run when burn or read steps arrive.
        /// </summary>
        private bool HasAgreedToUpdate;
        private ILog Logger;
        IAsyncStub Async;
        /// <summary>
        /// Resolved once in the constructor. Kickoff checks its connection on every call.
        /// </summary>
        IDevice Device;
        private IApplicationSettingsReader SettingsReader;

        #endregion

        #region Properties

        #region UI

        #region Buttons
        /// <summary>
        /// True once a programmer exists. It has no setter, so Progress, the Programmer setter and
        /// a delayed refresh after Kickoff raise its change notification.
        /// </summary>
        public bool CanCancel
        {
            get
            {
                return this.Programmer != null;
            }
        }
        #endregion

        #region Dialogs/Views
        private string failMessage;
        public string FailMessage
        {
            get { return this.failMessage; }
            set
            {
                this.failMessage = value;
                this.NotifyOfPropertyChange(() => this.FailMessage);
            }
        }        

        private bool _ProgrammingFailed;
        public bool ProgrammingFailed
        {
            get { return _ProgrammingFailed; }
            set
            {
                _ProgrammingFailed = value;
                this.NotifyOfPropertyChange(() => this.ProgrammingFailed);
            }
        }

        private bool _ProgrammingSucceeded;
        public bool ProgrammingSucceeded
        {
            get { return _ProgrammingSucceeded; }
            set
            {
                _ProgrammingSucceeded = value;
                this.NotifyOfPropertyChange(() => this.ProgrammingSucceeded);
            }
        }

        private bool _ProgrammingInProgress;
        public bool ProgrammingInProgress
        {
            get { return _ProgrammingInProgress; }
            set
            {
                _ProgrammingInProgress = value;
                this.NotifyOfPropertyChange(() => this.ProgrammingInProgress);
            }
        }

        private bool _Unsupported;
        public bool Unsupported
        {
            get { return _Unsupported; }
            set
            {
                _Unsupported = value;
                this.NotifyOfPropertyChange(() => this.Unsupported);
            }
        }

        private string _DeviceName;
        public string DeviceName
        {
            get { return _DeviceName; }
            set
            {
                _DeviceName = value;
                this.NotifyOfPropertyChange(() => this.DeviceName);
            }
        }

        private string _DeviceVersion;
        public string DeviceVersion
        {
            get { return _DeviceVersion; }
            set
            {
                _DeviceVersion = value;
                this.NotifyOfPropertyChange(() => this.DeviceVersion);
            }
        }

        private string deviceSerial;
        public string DeviceSerial
        {
            get { return this.deviceSerial; }
            set
            {
                this.deviceSerial = value;
                this.NotifyOfPropertyChange(() => this.DeviceSerial);
            }
        }

        private string partNumber;
        public string PartNumber
        {
            get { return this.partNumber; }
            set
            {
                this.partNumber = value;
                this.NotifyOfPropertyChange(() => this.PartNumber);
            }
        }

        private string email;
        [Required]
        [RegularExpression(@"(?i)[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?", ErrorMessage = "Email is not valid")]
        public string Email
        {
            get { return this.email; }
            set
            {
                this.email = value;
                this.NotifyOfPropertyChange(() => this.Email);
            }
        }

        private bool isOneShot;
        public bool IsOneShot
        {
            get { return this.isOneShot; }
            set
            {
                this.isOneShot = value;
                this.NotifyOfPropertyChange(() => this.IsOneShot);
            }
        }

        private bool isBootloaderRecovery;
        public bool IsBootloaderRecovery
        {
            get { return this.isBootloaderRecovery; }
            set
            {
                this.isBootloaderRecovery = value;
                this.NotifyOfPropertyChange(() => this.IsBootloaderRecovery);
            }
        }

        private bool lookingForUpdatesDialog;
        public bool LookingForUpdatesDialog
        {
            get { return this.lookingForUpdatesDialog; }
            set
            {
                this.lookingForUpdatesDialog = value;
                this.NotifyOfPropertyChange(() => this.LookingForUpdatesDialog);
            }
        }

        private bool updateAvailableDialog;
        public bool UpdateAvailableDialog
        {
            get { return this.updateAvailableDialog; }
            set
            {
                this.updateAvailableDialog = value;
                this.NotifyOfPropertyChange(() => this.UpdateAvailableDialog);
            }
        }

        private bool bootloaderDialog;
        public bool BootloaderDialog
        {
            get { return this.bootloaderDialog; }
            set
            {
                this.bootloaderDialog = value;
                this.NotifyOfPropertyChange(() => this.BootloaderDialog);
            }
        }

        /// <summary>
        /// Starts true, so the plug-in prompt is the view shown before any programming; Reset turns
        /// it back on.
        /// </summary>
        private bool plugInDeviceDialog = true;
        public bool PlugInDeviceDialog
        {
            get { return this.plugInDeviceDialog; }
            set
            {
                this.plugInDeviceDialog = value;
                this.NotifyOfPropertyChange(() => this.PlugInDeviceDialog);
            }
        }

        private bool _UnsupportedDialog;
        public bool UnsupportedDialog
        {
            get { return _UnsupportedDialog; }
            set
            {
                _UnsupportedDialog = value;
                this.NotifyOfPropertyChange(() => this.UnsupportedDialog);
            }
        }

        #endregion

        #region Progress
        /// <summary>
        /// Built from the progress field, so 42 gives "42%". The Progress setter raises its
        /// notification.
        /// </summary>
        public string ProgressPercentage
        {
            get { return string.Format("{0}%", this.progress); }
        }

        private bool canRecover; 
        public bool CanRecover
        {
            get { return this.canRecover; }
            set
            {
                this.canRecover = value;
                this.NotifyOfPropertyChange(() => this.CanRecover);
            }
        }

        private bool programmingFailedDone;
        public bool ProgrammingFailedDone
        {
            get { return this.programmingFailedDone; }
            set
            {
                this.programmingFailedDone = value;
                this.NotifyOfPropertyChange(() => this.ProgrammingFailedDone);
            }
        }

        private bool _IsCurrentlyProgramming;
        public bool IsCurrentlyProgramming
        {
            get { return _IsCurrentlyProgramming; } 
            set
            {
                _IsCurrentlyProgramming = value;
                this.NotifyOfPropertyChange(() => this.IsCurrentlyProgramming);
            }
        }

        /// <summary>
        /// Falls back to a fixed initializing text until a programmer exists and reports a current
        /// step. It is refreshed through the Progress and OverallProgress notifications.
        /// </summary>
        public string CurrentStep
        {
            get
            {
                if (Programmer == null || Programmer.CurrentStep == null)
                {
                    return "Initializing Device Programmer ..";
                }
                
                return Programmer.CurrentStep.Name;
            }
        }

        /// <summary>
        /// Per-step progress, fed by the first StartProgramming callback. The setter also refreshes
        /// ProgressPercentage, CurrentStep and CanCancel, because they derive from it.
        /// </summary>
        public int Progress
        {
            get { return this.progress; }
            set
            {
                this.progress = value;
                this.NotifyOfPropertyChange(() => this.Progress);
                this.NotifyOfPropertyChange(() => this.ProgressPercentage);
                this.NotifyOfPropertyChange(() => this.CurrentStep);
                this.NotifyOfPropertyChange(() => this.CanCancel);
            }
        }

        /// <summary>
        /// Number of blocks the progress bar draws. Only UpdateTotalBlocks sets it.
        /// </summary>
        private int _TotalDataBlocks;
        public int TotalDataBlocks
        {
            get { return _TotalDataBlocks; }
            set
            {
                _TotalDataBlocks = value;
                this.NotifyOfPropertyChange(() => this.TotalDataBlocks);
            }
        }
        
        private int _PercentFull;
        public int PercentFull
        {
            get { return _PercentFull; }
            set
            {
                _PercentFull = value;
                this.NotifyOfPropertyChange(() => this.PercentFull);
            }
        }

        int _DataBlocksPerRow;
        public int DataBlocksPerRow
        {
            get { return _DataBlocksPerRow; }
            set
            {
                // Only the first change from 0 to a non-zero count sizes the blocks; later changes
                // just store the value. While the count is 0, OnOverallProgressUpdate does
                // nothing.
                if (_DataBlocksPerRow == 0 && value != 0)
                {
                    OnProgressBarRendered(value);
                }
                _DataBlocksPerRow = value;
                this.NotifyOfPropertyChange(() => this.DataBlocksPerRow);
            }
        }

        private void OnProgressBarRendered(int blocksPerRow) //This is a pseudo event handler
        {
            CalculateBlockSize(blocksPerRow);
        }

        /// <summary>
        /// Recomputes the block count and fill percentage whenever overall progress or total data
        /// changes, but only once the row width is known.
        /// </summary>
        private void OnOverallProgressUpdate()
        {
            if (this.DataBlocksPerRow == 0)
                return; // Data block per row Needs to be calculated before anything can happen..

            UpdateTotalBlocks();
            UpdateCompletedBlocks();
        }

        private void UpdateTotalBlocks()
        {
            TotalDataBlocks = GetTotalBlocks();
        }

        /// <summary>
        /// 10000 is both the size used before any calculation and the floor that the setter
        /// enforces.
        /// </summary>
        private uint _BlockSize = 10000; //Initial BlockSize
        public uint BlockSize
        {
            get { return _BlockSize; }
            set
            {
                // Values below the floor are raised to it, so 4000 becomes 10000.
                _BlockSize = value < 10000 ? 10000 : value;                
            }
        }

        /// <summary>
        /// Returns how many blocks of BlockSize fit in TotalData, enlarging the blocks first when
        /// the count would exceed five rows. For example, 2,000,000 total with 20 blocks per row
        /// and size 10000 gives 200 &gt; 100. The size then becomes 2,000,000 / 70 = 28571, and the
        /// result is 70 blocks, three and a half rows.
        /// </summary>
        private int GetTotalBlocks()
        {
            // increase block size, if we have more than 5 rows of blocks
            if (TotalData / BlockSize > 5 * DataBlocksPerRow)
            {
                CalculateBlockSize((int)(3.5 * DataBlocksPerRow));                
            }

            return TotalData / (int)(BlockSize);
        }

        /// <summary>
        /// This function will compute the BlockSize given how many blocks we want per row
        /// </summary>
        /// <param name="blocksPerRow"></param>
        private void CalculateBlockSize(int blocksPerRow)
        {
            // Zero or negative counts leave BlockSize unchanged. The result still passes the 10000
            // floor: 50,000 total over 20 blocks gives 2500, which is stored as 10000.
            if(blocksPerRow > 0)
            {
                BlockSize = (uint)(TotalData / blocksPerRow);
            }            
        }

        private void UpdateCompletedBlocks()
        {
            // Truncated percentage of TotalData done, so 250,000 of 1,000,000 gives 25. The float
            // math avoids integer division, which would give 0 before the multiply.
            PercentFull = (int)(((float)OverallProgress / (float)TotalData) * 100);
        }

        /// <summary>
        /// Fed by the second StartProgramming callback. Each set recomputes the block display.
        /// </summary>
        public int OverallProgress
        {
            get { return _OverallProgress; }
            set
            {
                _OverallProgress = value;
                this.NotifyOfPropertyChange(() => this.OverallProgress);
                this.NotifyOfPropertyChange(() => this.CurrentStep);
                OnOverallProgressUpdate();
            }
        }

        private int _TotalData;
        /// <summary>
        /// Fed by the third StartProgramming callback. It raises no notification of its own, but
        /// recomputing the blocks notifies TotalDataBlocks and PercentFull.
        /// </summary>
        public int TotalData
        {
            get { return _TotalData; }
            set
            {
                _TotalData = value;
                OnOverallProgressUpdate();
            }
        }

        #endregion

        #region Programmer Control
        internal INotifyProgrammer Programmer
        {
            get { return this.programmer; }
            set
            {
                // The old instance is unsubscribed first, so a replaced programmer can no longer
                // drive this view. The new instance gets the same four handlers.
                if (this.programmer != null)
                {
                    this.Programmer.OnSuccess -= Programmer_OnSuccess;
                    this.Programmer.OnFailure -= Programmer_OnFailure;
                    this.Programmer.BuildStepsAdded -= Programmer_BuildStepsAdded;
                    this.Programmer.UpdatePaused -= Programmer_UpdatePaused;
                }
                this.programmer = value;
                this.Programmer.OnSuccess += Programmer_OnSuccess;
                this.Programmer.OnFailure += Programmer_OnFailure;
                this.Programmer.BuildStepsAdded += Programmer_BuildStepsAdded;
                this.Programmer.UpdatePaused += Programmer_UpdatePaused;
                this.NotifyOfPropertyChange(() => this.CanCancel);
            }
        }
        #endregion
        #endregion

        #endregion

        #region Constructor

        [IOCConstructor]
        public UpdateDeviceViewModel(refselector<IDevice> deviceFactory, IEventAggregator eventor, IDI di, ILog logger, IAsyncStub asyncStub, IApplicationSettingsReader settingsReader)
        {
            _DeviceName = string.Empty;
            _DeviceVersion = string.Empty;
            DI = di;
            Eventor = eventor;
            Device = +deviceFactory;

            DeviceName = string.Empty;
            DeviceVersion = string.Empty;

            Logger = logger;
            Async = asyncStub;
            SettingsReader = settingsReader;

            // Recomputes CanRecover every time PartNumber changes, through the view model's own
            // PropertyChanged event.
            this.PropertyChanged += (prop, evt) =>
                                        {
                                            if (evt.PropertyName == "PartNumber")
                                            {
                                                CanRecover = ValidatePartNumber();
                                            }
                                        };            
        }
        #endregion

        private bool ValidatePartNumber()
        {
            int num;
            // Accepts 4 or 5 characters that parse as an int. "1234" and "12345" pass, while "123"
            // and "12a4" fail.
            return PartNumber.Length >= 4 && PartNumber.Length <= 5 && int.TryParse(PartNumber, out num);
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the current programmer at most once; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed)
            {
                if (Programmer != null)
                {
                    Programmer.Dispose();
                }
                Disposed = true;
            }
        }
        #endregion


        #region Call backs from the UI

        /// <summary>
        /// Records the user's consent so later burn steps no longer pause, then resumes the paused
        /// programmer.
        /// </summary>
        public void Update()
        {
            HasAgreedToUpdate = true;
            Programmer.ResumeUpdate();
        }

        /// <summary>
        /// Hands the entered part number to the programmer as its model, switches the view to
        /// in-progress recovery and resumes the run that the bootloader dialog paused.
        /// </summary>
        public void Recover()
        {
            this.Programmer.Model = this.PartNumber;
            this.ResetUIDialogs();
            this.IsBootloaderRecovery = true;
            this.ProgrammingInProgress = true;
            this.Programmer.ResumeUpdate();
        }
        #endregion


        #region Programmer callbacks/handlers

        /// <summary>
        /// Runs for each batch of new build steps. It refreshes the device details, then checks in
        /// order. Steps that pause by themselves are left alone. A recovery run whose first step is
        /// the recovery query shows the bootloader dialog. Burn or read steps without consent pause
        /// for the update dialog. Otherwise, burn or read steps show progress.
        /// </summary>
        protected void Programmer_BuildStepsAdded(IEnumerable<BuildStep> addedSteps)        
        {
            UpdateUI();

            if(addedSteps.Any(n => n.PauseProgramming)) { return; }
            
            if(this.programmer.IsBootloaderRecovery && addedSteps.FirstOrDefault() is QueryRecoveryFUILIDBuildStep)
            {
                // If we are expecting to recover the device, we need to prompt the user with the bootloadered device dialog
                this.ResetUIDialogs();
                BootloaderDialog = true;
                // The run then waits here until Recover resumes it.
                Programmer.PauseUpdate();

                return;
            }

            // Stop if the user *hasn't* agreed to update, this is no bootloader recovery and we have included a firmware burn step...
            if (addedSteps.Any(n => n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.BurnFirmwareBuildStep
                || n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.BurnFileBuildStep
                || n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.ReadFlashBuildStep
                || n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.BurnEepromBuildStep)
                && !HasAgreedToUpdate
                && !programmer.IsBootloaderRecovery)
            {
                // Stop, because we're going to have the user make a choice to update or not.
                Programmer.PauseUpdate();
                return;
            }

            // Reached only with consent or during recovery, so the in-progress view replaces the
            // others and the run continues.
            if (addedSteps.Any(n => n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.BurnFirmwareBuildStep
                || n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.BurnFileBuildStep
                || n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.ReadFlashBuildStep
                || n is Devices.Communication.Selsania.Toolkit.DeviceProgrammer.BurnEepromBuildStep)
                )
            {
                ResetUIDialogs();
                this.ProgrammingInProgress = true;
            }
        }

        /// <summary>
        /// Called when the programmer pauses or resumes. While the bootloader dialog is up, nothing
        /// changes, so the recovery prompt stays. Otherwise a running state counts as consent, and
        /// a paused state offers the update.
        /// </summary>
        protected void Programmer_UpdatePaused(bool running)
        {
            if (this.BootloaderDialog)
            {
                return;
            }
            ResetUIDialogs();
            
            if (running)
            {
                ProgrammingInProgress = true;
                this.HasAgreedToUpdate = true;
            }
            else
            {
                UpdateAvailableDialog = true;
            }
        }

        private void UpdateUI()
        {
            // Copies the serial, SKU, firmware version and mode flags from the programmer. This
            // runs on every batch of steps, so values found during the run appear in the view.
            this.DeviceSerial = programmer.Serial;
            this.DeviceName = programmer.Sku;
            this.DeviceVersion = programmer.FirmwareVersion;

            this.IsOneShot = programmer.IsOneShot;
            this.IsBootloaderRecovery = programmer.IsBootloaderRecovery;
        }

        /// <summary>
        /// Also clears the two mode flags that ResetUIDialogs leaves alone; only Reset uses it.
        /// </summary>
        private void ResetAllUI()
        {
            ResetUIDialogs();
            IsOneShot = false;
            IsBootloaderRecovery = false;
        }

        private void ResetUIDialogs()
        {
            // Clears all eight dialog flags in one chained assignment; callers then set the flag
            // for the view they want.
            LookingForUpdatesDialog =
            ProgrammingFailed =
            ProgrammingSucceeded =
            UpdateAvailableDialog =
            BootloaderDialog = ProgrammingInProgress =
                PlugInDeviceDialog =
            UnsupportedDialog = false;
        }
        #endregion


        #region Idockable Members
        /// <summary>
        /// Keeps the tab hidden at startup; the label comes from the static Tab text.
        /// </summary>
        public bool VisibleOnStart { get { return false; } }
        public string TabName { get { return Tab; } }

        public static string Tab
        {
            get { return "Update"; }
        }
        public BitmapFrame Image { get; set; }

        public void Kickoff()
        {
            if(Programmer != null)
            {
                // Returns early while an existing programmer is mid-step, so a repeat call cannot
                // restart a run. An idle or finished programmer is disposed and replaced.
                if (Programmer.CurrentStep != null) return;
                Programmer.Dispose();
            }
            // Nothing else happens when the device is not connected.
            if (Device.IsConnected)
            {
                ShowUpdating();
                this.IsCurrentlyProgramming = true;
                // Create a new programmer
                Programmer = new Models.VigilanteProgrammer(Device, "", "", 0, Async, SettingsReader);

                // The three callbacks route per-step progress, overall progress and total size
                // into properties that update the display.
                Programmer.StartProgramming(
                    prog =>
                        {
                            this.Progress = prog;
                        },
                    prog =>
                        {
                            this.OverallProgress = prog;
                        },
                    tot =>
                        {
                            this.TotalData = tot;
                        });

                // Raises CanCancel again about 0.1 seconds later on the current-thread scheduler.
                Scheduler.Schedule(Scheduler.CurrentThread, TimeSpan.FromSeconds(.1), RefreshCanCancel);
            }
        }

        private void RefreshCanCancel()
        {
            this.NotifyOfPropertyChange(() => this.CanCancel);
        }

        public void ShowUpdating()
        {
            ResetUIDialogs();
            // Shows the searching view in place of any other dialog.
            LookingForUpdatesDialog = true;
        }

        /// <summary>
        /// A cancel of the current programming operation was requested
        /// </summary>
        public void Cancel()
        {
            // Without a programmer, a cancel request is ignored.
            if (Programmer != null)
            {
                Programmer.Interrupt("Programming cancelled by user");
            }
        }

        /// <summary>
        /// Reset visuals as if we are starting from scratch..
        /// </summary>
        public void Reset()
        {
            // Returns to the initial state: plug-in prompt, no consent and not programming.
            ResetAllUI();
            PlugInDeviceDialog = true;
            HasAgreedToUpdate = false;
            IsCurrentlyProgramming = false;
        }

        #endregion

        #region Handlers

        private void Programmer_OnFailure(string failureMessage, Exception ex)
        {
            FailMessage = failureMessage;
            ResetUIDialogs();
            ProgrammingFailed = true;
            this.IsCurrentlyProgramming = false;
            // Disposal is queued on the UI dispatcher, so it runs after this handler returns
            // instead of inside the programmer's own event.
            Application.Current.Dispatcher.BeginInvoke(new Action(Programmer.Dispose), null);
        }

        public void NewUserNeedsUpdate()
        {
            // There are three outcomes. A valid email is registered for notification and the run
            // ends as success. A blank one asks for confirmation and continues only on Yes. Any
            // other invalid text ends as unsupported.
            bool emailValid = TryValidate(null);
            if (emailValid)
            {
                MessageBox.Show("You entered e-mail: " + Email + "\nYour vehicle contains newer calibration files.\nPlease contact technical support at 800-555-0100.");

                // Sets email notification so we receive email
                programmer.SetNotificationEmail(Email);

                // Continue on to success
                Programmer_OnSuccess(null);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(Email))
                {
                    MessageBoxResult result = MessageBox.Show("You did not enter an email address, and will not be contacted when your coverage is ready. Is this what you want?", "Skip email?", MessageBoxButton.YesNo, MessageBoxImage.Hand);

                    if (result == MessageBoxResult.Yes)
                    {
                        // This should go to ProgrammingSucceeded page
                        Programmer_OnSuccess(null);
                    }
                }
                else
                {
                    // Invalid e-mail. Wihtout valid email, we cannot do anything, go to Unsupported page
                    Programmer_Unsupported();
                }
            }
        }

        public void ReportErrorLog()
        {
            // Only a BasicLog with an existing file is uploaded. Otherwise nothing is sent, but
            // ProgrammingFailedDone is still set at the end.
            if (Logger is BasicLog)
            {
                var log = (BasicLog)Logger;
                if (!string.IsNullOrWhiteSpace(log.ToFile) &&
                    File.Exists(log.ToFile))
                {
                    var url = SettingsReader.GetSetting("DeviceProgrammer_UpdateServiceUrl");
                    url += "DataCapture/EmailLog?";

                    var session =
                        new IxravoCloudSession(Logger, Async);
                    // The log text is UTF-8 encoded, then URL-safe Base64 encoded, and posted as
                    // form fields together with the programmer's serial.
                    var logText = log.ReadLogFileText();
                    var utf8Encoding = new UTF8Encoding();
                    var txtUtf8 = utf8Encoding.GetBytes(logText);
                    var encLog = BinaryHelper.Base64URLEncode(txtUtf8);
                    var postString =
                        String.Format("fileContents={0}&serial={1}",
                                      encLog, Programmer.Serial);

                    try
                    {
                        // Upload errors show the same message whether they arrive through the
                        // callback or are thrown by the call.
                        session.SendOnly(url,
                                              postString,
                                              Common.Interfaces.IxravoCloudSessionMimes.URLENCODED,
                                              ex =>
                                              {
                                                  if (ex != null)
                                                      MessageBox.Show("Unable to upload the log file to the cloud. Make sure you are connected to the internet when running Spark.", "Upload failed.");
                                              });

                    }
                    catch
                    {
                        MessageBox.Show("Unable to upload the log file to the cloud. Make sure you are connected to the internet when running Spark.", "Upload failed.");
                    }
                    // Runs right after SendOnly returns, whether or not the upload has finished or
                    // failed.
                    log.DeleteLogFile();
                }
            }
            ProgrammingFailedDone = true;
        }

        #region Button callbacks
        /// <summary>
        /// Ends the run in the unsupported view and queues disposal like the other endings. It is
        /// reached from OnSuccess and from an invalid email address.
        /// </summary>
        void Programmer_Unsupported()
        {
            ResetUIDialogs();
            Unsupported = true;
            this.IsCurrentlyProgramming = false;

            Application.Current.Dispatcher.BeginInvoke(new Action(Programmer.Dispose), null);
        }
        #endregion

        #region Success / Custom Windows Unit stuff
        void Programmer_OnSuccess(BuildStep value)
        {
            // A device whose status is not supported ends as unsupported unless an email was
            // given. A valid address from NewUserNeedsUpdate therefore lets such a device reach
            // the success view.
            if (((Devices.Communication.Selsania.Toolkit.DeviceProgrammer.SimpleProgrammer)programmer).Status.NotSupported && string.IsNullOrEmpty(Email))
            {
                Programmer_Unsupported();
                return;
            }

            ResetUIDialogs();
            ProgrammingSucceeded = true;
            this.IsCurrentlyProgramming = false;

            Application.Current.Dispatcher.BeginInvoke(new Action(Programmer.Dispose), null);
            
            // Publishes the serial, version and name held by the view, which UpdateUI filled from
            // the programmer.
            Eventor.GetEvent<NotifyFirmwareUpdateCompleted>()
                .Publish(new ProgrammerInformation()
                {
                    DeviceSerial = this.DeviceSerial,
                    DeviceVersion = this.DeviceVersion,
                    DeviceName = this.DeviceName
                });
        }
        #endregion
        #endregion


        #region IDockable
        /// <summary>
        /// Showing or hiding the tab needs no work.
        /// </summary>
        public void OnTabActivated()
        {
        }

        public void OnTabDeactivated()
        {
        }
        #endregion
    }
}
