/*
 * Shows the stored measurement sessions in a history list and lets the user filter, select,
 * delete, export and upload them. Sessions are read from the data service on a background task and
 * handed to the UI thread. Two checkbox selections, by device and by calibration, rebuild the
 * visible list whenever they change. Property edits on any listed session are written back to the
 * database, and edits to already uploaded sessions can be patched to the cloud. Cloud uploads
 * report progress through the event aggregator, fed by the cloud service's ItemsUploaded event.
 */
using System;
using System.Collections.ObjectModel;
using Caliburn.Micro;
using torvebex.Cloud;
using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using torvebex.Utils;
using torvebex.Views;
using Measurement = torvebex.Models.Measurement;
using Microsoft.Win32;
using static torvebex.Database.ApplicationConstants;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace torvebex.ViewModels
{
    public class HistoryViewModel : Screen
    {
        private readonly DataService _dataService;
        private readonly CloudService _cloudService;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        private readonly AppSettings _settings;
        /// <summary>
        /// Number of items the current upload run expects, sessions plus pending device
        /// corrections. While it is 0, upload counts are still summed but no progress is reported.
        /// </summary>
        private double _totalItemsToUpload;
        /// <summary>
        /// Backing value for itemsUploaded. ExportAsync writes this field directly to reset it, so
        /// the reset itself reports no progress.
        /// </summary>
        private double _itemsUploadedValue;
        /// <summary>
        /// Static, so one lock is shared by every instance of this view model and guards swapping
        /// the session collection and its handlers.
        /// </summary>
        private static readonly object lockObject = new();
        public ICommand DeleteCommand { get; }
        public ICommand ExportSelectedCommand { get; private set; }
        public ICommand NewMeasurementCommand { get; private set;}
        public ICommand GoToDetailsCommand { get; private set;}
        public ICommand SelectAllCommand { get; }
        
        public ICommand ExportSelectedToFileCommand { get; private set; }

        public bool ShowTemperatureColumn => ApplicationConstants.IS_DJ_THEME_ACTIVATED;
        /// <summary>
        /// Any unit setting other than Fahrenheit gives the Celsius suffix.
        /// </summary>
        public string TemperatureGridHeader => $"{Resources.Temperature} {(_settings.TemperatureUnitSetting == AppSettings.TemperatureUnit.Fahrenheit ? "°F" : "°C")}";
        
        /// <summary>
        /// Running total of uploaded items. Each write reports value divided by the expected total,
        /// e.g. 2 of 4 items gives 0.5.
        /// </summary>
        private double itemsUploaded
        {
            get => _itemsUploadedValue;
            set
            {
                _itemsUploadedValue = value;
                if (_totalItemsToUpload > 0)
                {
                    ReportProgress(value / _totalItemsToUpload);
                } 
                
            }
        }
        
        public string PercentageFormat => _settings.PercentageFormat;

        /// <summary>
        /// Asks the data service on every read; nothing is cached here.
        /// </summary>
        public Dictionary<string, bool>? ShowOilMap => _dataService.GetHideOilCalibrationMap();
        
        private bool _isLoading;
        
        /// <summary>
        /// Turning loading off also sends a null progress report.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                if (value == false)
                {
                    ReportProgress(null);
                }
                NotifyOfPropertyChange(() => IsLoading);

            }
        }

        private ObservableCollection<MeasurementSession> _measurementSessions;

        /// <summary>
        /// Replacing the collection moves the PropertyChanged handler from the old sessions to the
        /// new ones. Edits to sessions in the visible list are therefore saved, and sessions from a
        /// replaced list no longer trigger saves. Assigning the same instance does nothing and
        /// raises no notification.
        /// </summary>
        public ObservableCollection<MeasurementSession> MeasurementSessions
        {
            get => _measurementSessions;
            set
            {
                _logger.LogDebug("MeasurementSessions setter");
                lock (lockObject)
                {
                    if (_measurementSessions != value)
                    {
                        if (_measurementSessions != null)
                        {
                            //unsubscribe from previous items on PropertyChanged event
                            foreach (var measurementSession in _measurementSessions)
                            {
                                measurementSession.PropertyChanged -= MeasurementSession_PropertyChanged;
                            }
                        }

                        _measurementSessions = value;

                        if (_measurementSessions != null)
                        {
                            //Subscribe to the PropertyChanged
                            foreach (var measurementSession in _measurementSessions)
                            {
                                measurementSession.PropertyChanged += MeasurementSession_PropertyChanged;
                            }
                        }

                        NotifyOfPropertyChange(() => MeasurementSessions);
                    }
                }
            }
        }

        private MeasurementSession _selectedMeasurementSession;

        public MeasurementSession SelectedMeasurementSession
        {
            get => _selectedMeasurementSession;
            set
            {
                _selectedMeasurementSession = value;
                NotifyOfPropertyChange(() => SelectedMeasurementSession);
            }
        }

        ObservableCollection<string>? _uniqueSerialNumbers;

        /// <summary>
        /// The setter raises no change notification; LoadDataAsync notifies for this and the other
        /// filter lists itself.
        /// </summary>
        public ObservableCollection<string>? UniqueSerialNumbers
        {
            get => _uniqueSerialNumbers;
            set => _uniqueSerialNumbers = value;
        }

        public bool ShowExportButton => false;
        ObservableCollection<string>? _selectedSerialNumbers;

        public ObservableCollection<string>? SelectedSerialNumbers
        {
            get => _selectedSerialNumbers;
            set => _selectedSerialNumbers = value;
        }

        ObservableCollection<string>? _uniqueCalibrations;

        public ObservableCollection<string>? UniqueCalibrations
        {
            get => _uniqueCalibrations;
            set => _uniqueCalibrations = value;
        }

        ObservableCollection<string>? _selectedCalibrations;

        public ObservableCollection<string>? SelectedCalibrations
        {
            get => _selectedCalibrations;
            set => _selectedCalibrations = value;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventAggregator"></param>
        public HistoryViewModel(IEventAggregator eventAggregator, DataService dataService, CloudService cloudService, ILoggerService logger, AppSettings settings)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _cloudService = cloudService;
            _settings = settings;
            _logger = logger;
            
            _logger.LogDebug("HistoryViewModel constructor");
            SelectAllCommand = new RelayCommand(SelectAll);
            DeleteCommand = new RelayCommand<MeasurementSession>(Delete);
            GoToDetailsCommand = new RelayCommand<MeasurementSession>(GoToDetails);
            ExportSelectedCommand = new RelayCommand(ExportAsync);
            NewMeasurementCommand = new RelayCommand(NewMeasurement);
            ExportSelectedToFileCommand = new RelayCommand(ExportToFile);
            
            IsLoading = false;
            Task.Run(LoadDataAsync);

            // Upload counts from the cloud service feed itemsUploaded for the progress report.
            _cloudService.ItemsUploaded += CloudItemsUploaded;
        }

        protected override Task OnActivateAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("MeasureViewModel OnActivateAsync");
            // Each activation reloads from the database, so changes made on other screens appear
            // here. The reload resets both filters.
            Task.Run(LoadDataAsync, cancellationToken);
            return base.OnActivateAsync(cancellationToken);
        }

        /// <summary>
        /// Although named async, this runs synchronously. It is started on a thread-pool task, so
        /// the database read happens off the UI thread. Only the collection updates are sent to the
        /// dispatcher.
        /// </summary>
        private void LoadDataAsync()
        {
            _logger.LogDebug("LoadDataAsync");
            var sessionsFromDb = _dataService.GetMeasurementSessions();
            _logger.LogDebug($"sessionsFromDb count: {sessionsFromDb.Count}");
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                _logger.LogDebug("LoadDataAsync dispatcher");
                // Setting the property goes through its setter, so the handlers are moved to the
                // new sessions.
                MeasurementSessions = new ObservableCollection<MeasurementSession>(sessionsFromDb.ToList());
                
                // Serial and calibration filters start with every value present in the loaded
                // sessions selected, so the first view is unfiltered.
                var uniqueSerialNumbers = MeasurementSessions.Select(ms => ms.Device.ToString()).Distinct().ToList();
                UniqueSerialNumbers = new ObservableCollection<string>(uniqueSerialNumbers);
                SelectedSerialNumbers = new ObservableCollection<string>(uniqueSerialNumbers);
                
                var uniqueCalibrations = MeasurementSessions.Select(ms => ms.DisplaySpecies.ToString()).Distinct().ToList();
                UniqueCalibrations = new ObservableCollection<string>(uniqueCalibrations);
                SelectedCalibrations = new ObservableCollection<string>(uniqueCalibrations);
                // The handlers are attached to the new selection collections. Adding or removing
                // an entry rebuilds the list; replacing the whole collection does not.
                SelectedCalibrations.CollectionChanged += SelectedCalibrations_CollectionChanged;
                SelectedSerialNumbers.CollectionChanged += SelectedSerialNumbers_CollectionChanged;
                
                NotifyOfPropertyChange(() => MeasurementSessions);
                NotifyOfPropertyChange(() => UniqueSerialNumbers);
                NotifyOfPropertyChange(() => SelectedSerialNumbers);
                NotifyOfPropertyChange(() => UniqueCalibrations);
                NotifyOfPropertyChange(() => SelectedCalibrations);
                NotifyOfPropertyChange(() => ShowTemperatureColumn);
                _logger.LogDebug("LoadDataAsync dispatcher end");
            });
        }

        /// <summary>
        /// False while the filters are not yet loaded.
        /// </summary>
        public bool IsSerialNumberSelected(string serial)
        {
            return SelectedSerialNumbers?.Contains(serial) ?? false;
        }

        public bool IsCalibrationSelected(string calibration)
        {
            return SelectedCalibrations?.Contains(calibration) ?? false;
        }

        private void SelectedSerialNumbers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs? e)
        {
            _logger.LogDebug("SelectedSerialNumbers_CollectionChanged");
            ApplyFilter();
        }
        
        private void SelectedCalibrations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs? e)
        {
            _logger.LogDebug("SelectedCalibrations_CollectionChanged");
            ApplyFilter();
        }

        /// <summary>
        /// Keeps only sessions whose calibration and device are both selected. For example, with
        /// calibrations {A} and serials {S1, S2}, a session with A on S3 is dropped. An empty or
        /// null selection leaves the list empty, because the comparison with true fails.
        /// </summary>
        private void ApplyFilter()
        {
            var items = _dataService.GetMeasurementSessions();    //has to read all the items from DB first, otherwise, when SelectedSerialNumbers is empty, no item is read for next filter call
            var filteredItems = items.Where(ms => SelectedCalibrations?.Contains(ms.DisplaySpecies.ToString()) == true).ToList(); //filter for calibration first to get correct selected devices, if calibration was changed...
            filteredItems = filteredItems.Where(ms => SelectedSerialNumbers?.Contains(ms.Device.ToString()) == true).ToList();
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Building a new collection through the setter moves the PropertyChanged handlers
                // to the filtered sessions.
                MeasurementSessions = new ObservableCollection<MeasurementSession>(filteredItems);
                NotifyOfPropertyChange(() => MeasurementSessions);
            });
        }
        
        /// <summary>
        /// Toggles the serial in the selection. The resulting add or remove raises
        /// CollectionChanged, which reruns ApplyFilter. Before the first load the selection is null
        /// and nothing happens.
        /// </summary>
        public void DeviceCheckBoxChanged(string serial)
        {
            if (SelectedSerialNumbers?.Contains(serial) == true)
            {
                SelectedSerialNumbers.Remove(serial);
            }
            else
            {
                SelectedSerialNumbers?.Add(serial);
            }
        }

        /// <summary>
        /// Same toggle as DeviceCheckBoxChanged, for calibrations.
        /// </summary>
        public void CalibrationCheckboxChanged(string calibration)
        {
            if (SelectedCalibrations?.Contains(calibration) == true)
            {
                SelectedCalibrations.Remove(calibration);
            }
            else
            {
                SelectedCalibrations?.Add(calibration);
            }
        }

        protected override Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            if(close)
            {
                // Only a real close drops the aggregator subscription; a plain deactivation keeps
                // it.
                _eventAggregator.Unsubscribe(this);
            }
            return base.OnDeactivateAsync(close, cancellationToken);
        }

        /// <summary>
        /// If every session is selected, all are cleared; otherwise all are selected. With a mix of
        /// 2 selected and 3 not, all 5 become selected. An empty list changes nothing.
        /// </summary>
        private void SelectAll()
        {
            var allSelected = MeasurementSessions.All(ms => ms.IsSelected);
            foreach (var session in MeasurementSessions)
            {
                session.IsSelected = !allSelected;
            }
        }
        
        /// <summary>
        /// The confirmation box gets an extra option when the session was uploaded. On Yes with the
        /// first checkbox ticked, the session is deleted in the cloud before local removal. Cloud
        /// or connection failure returns early and keeps the local copy.
        /// </summary>
        private async void Delete(MeasurementSession sessionToDelete)
        {
            var measurementUuidsToDelete = new List<string>();
            var msgBox = new CustomMessageBox();
            msgBox.ConfigureForDeleteConfirmation(isUploaded: sessionToDelete.IsUploaded == 1);
            
            var messageBoxResult = msgBox.ShowAndAwaitResult();
            switch (messageBoxResult)
            {
                // Without the checkbox ticked, or for a session that was never uploaded, Yes
                // removes the session only from the list and the database.
                case CustomMessageBoxResult.Yes: //delete msg box answered with yes
                    if (sessionToDelete.IsUploaded == 1 && msgBox.CheckBox1.IsChecked == true)
                    {
                        IsLoading = true;
                        if (!_cloudService.IsInternetAvailable())
                        {
                            CustomMessageBox.ShowNoInternetStatic();
                            IsLoading = false;
                            return;
                        }
                        measurementUuidsToDelete.Add(sessionToDelete.Uuid!);
                        try
                        {
                            await _cloudService.DeleteMeasurementSessions(measurementUuidsToDelete);
                        }
                        catch (Exception e)
                        {
                            CustomMessageBox.ShowErrorStatic(string.Format(Resources.CloudError, e.Message), Resources.Error);
                            IsLoading = false;
                            return;
                        }
                    }
                    MeasurementSessions.Remove(sessionToDelete);
                    _dataService.RemoveMeasurementSession(sessionToDelete);
                    IsLoading = false;
                    break;

                // No also removes the session locally, without calling the cloud and without
                // touching the loading flag.
                case CustomMessageBoxResult.No: // delete msg box answered with no
                    MeasurementSessions.Remove(sessionToDelete);
                    _dataService.RemoveMeasurementSession(sessionToDelete);
                    break;

                case CustomMessageBoxResult.Ok:
                    break;
                case CustomMessageBoxResult.Cancel:
                    break;
            }

        }
        
        /// <summary>
        /// A null ID in the message asks for a fresh measurement rather than an existing one.
        /// Neither call is awaited.
        /// </summary>
        public void NewMeasurement()
        {
            _eventAggregator.PublishOnCurrentThreadAsync(new NavigateToMeasureViewMessage(null));
            TryCloseAsync();
        }

        /// <summary>
        /// The session ID goes to the measure view, then this screen closes.
        /// </summary>
        private async void GoToDetails(MeasurementSession selectedSession)
        {
            //select measurement and navigate to measurement view
            await _eventAggregator.PublishOnCurrentThreadAsync(new NavigateToMeasureViewMessage(selectedSession.ID));
            await TryCloseAsync();
        }

        /// <summary>
        /// Exports the selected sessions as Excel when the first dialog checkbox is ticked,
        /// otherwise as CSV when the second is. If neither is ticked, or the save dialog is
        /// cancelled, nothing is written.
        /// </summary>
        public async void ExportToFile()
        {
            var selectedMeasurements = MeasurementSessions.Where(ms => ms.IsSelected).ToList();
            if (selectedMeasurements.Count == 0)
            {
                CustomMessageBox.ShowErrorStatic(Resources.NoMeasurementsSelected, Resources.Error);
                return;
            }
            // Gluten means are computed before the dialog opens, so they are computed even if the
            // user then cancels.
            var glutenIsoResults = BuildGlutenIsoMeanMap(selectedMeasurements);
            var msgBox = new CustomMessageBox();
            msgBox.ConfigureForExportToFile();
            var messageBoxResult = msgBox.ShowAndAwaitResult();
            switch (messageBoxResult)
            {
                case CustomMessageBoxResult.Ok:
                    if (msgBox.CheckBox1.IsChecked == true)
                    {
                        //excel export
                        var saveFileDialog = new SaveFileDialog
                        {
                            Filter = "Excel files (*.xlsx)|*.xlsx",
                            FileName = IS_DJ_THEME_ACTIVATED ? Resources.CSVDefaultFilenameDJ + ".xlsx" : Resources.CSVDefaultFilename + ".xlsx",
                            Title = "Save Excel file"
                        };
                        if (saveFileDialog.ShowDialog() == true)
                        {
                            var excelSavePath = saveFileDialog.FileName;
                            ExcelFileCreator.WriteMeasurementsToExcel(selectedMeasurements, excelSavePath, _settings, _dataService.GetHideOilCalibrationMap(), glutenIsoResults);
                            CustomMessageBox.ShowNotificationStatic(Resources.ExcelFileGenerated, Resources.SuccessTitle);

                        }
                        IsLoading = false;

                    }
                    else if (msgBox.CheckBox2.IsChecked == true)
                    {
                        var saveFileDialog = new SaveFileDialog
                        {
                            Filter = "CSV files (*.csv)|*.csv",
                            FileName = IS_DJ_THEME_ACTIVATED ? Resources.CSVDefaultFilenameDJ + ".csv" : Resources.CSVDefaultFilename + ".csv",
                            Title = Resources.SaveCSVFile
                        };
                        if (saveFileDialog.ShowDialog() == true)
                        {
                            var csvSavePath = saveFileDialog.FileName;
                            await CsvCreator.WriteMeasurementsToCsv(selectedMeasurements, csvSavePath, _settings, _dataService.GetHideOilCalibrationMap(), glutenIsoResults);
                            CustomMessageBox.ShowNotificationStatic(Resources.CSVFileGenerated, Resources.SuccessTitle);

                        }
                        IsLoading = false;
                    }
                    
                    break;
                case CustomMessageBoxResult.Cancel:
                    break;
               
            }
        }
        /// <summary>
        /// Returns one entry per session ID. The entry is null unless the session's calibration is
        /// in GLUTEN_IBA_UUIDS. Otherwise it holds the Mean of the first additional result,
        /// computed from the session's sample spectra only and its device correction if one is
        /// named.
        /// </summary>
        private Dictionary<int, double?> BuildGlutenIsoMeanMap(List<MeasurementSession> sessions)
        {
            var map = new Dictionary<int, double?>();
            foreach (var session in sessions)
            {
                if (session.Calibration == null || !GLUTEN_IBA_UUIDS.Contains(session.Calibration))
                {
                    map[session.ID] = null;
                    continue;
                }
                // Spectra of any other type are excluded from the mean.
                var measurements = _dataService.GetAllMeasurementsForSession(session.ID)
                    .Where(m => m.SpectrumType == "sample").ToList();
                DeviceCorrection? correction = null;
                if (!string.IsNullOrEmpty(session.DeviceCorrection))
                    correction = _dataService.GetDeviceCorrection(session.DeviceCorrection);
                
                var additionalResults = AdditionalResult.CreateAdditionalResults(_settings, session.Calibration, measurements, correction, session.ProteinFixedMoisturePercentage);
                var meanResult = additionalResults.FirstOrDefault();
                map[session.ID] = meanResult?.Mean;
            }
            return map;
        }

        /// <summary>
        /// Uploads the selected sessions that are not yet uploaded. Pending device corrections are
        /// uploaded first, each marked as uploaded right after its own upload succeeds.
        /// </summary>
        public async void ExportAsync()
        {
            _logger.LogDebug("ExportAsync");
            // Already uploaded sessions are deselected, so they are neither uploaded again nor
            // counted.
            foreach (var ms in MeasurementSessions.Where(ms => ms != null && ms.IsSelected && ms.IsUploaded == 1).ToList())
            {
                ms.IsSelected = false;
            }

            NotifyOfPropertyChange(() => MeasurementSessions);
            //GetSelectedMeasurements
            var selectedMeasurements = MeasurementSessions.Where(ms => ms.IsSelected).ToList();
            if (selectedMeasurements.Count == 0)
            {
                CustomMessageBox.ShowErrorStatic(Resources.MeasurementNoSelected, Resources.Error);
                return;
            }

            if (!_cloudService.IsInternetAvailable())
            {
                CustomMessageBox.ShowNoInternetStatic();
                return;
            }

            IsLoading = true;
            try
            {
                _itemsUploadedValue = 0;
                var unsuppliedDeviceCorrections = _dataService.GetOfflineDeviceCorrections();
                // Expected total, e.g. 3 selected sessions and 1 pending correction give 4.
                var selectedSessionCount = MeasurementSessions.Count(ms => ms.IsSelected);
                _totalItemsToUpload = selectedSessionCount + unsuppliedDeviceCorrections.Count;
 
                foreach (var correction in unsuppliedDeviceCorrections)
                {
                    await _cloudService.UploadDeviceCorrectionToCloud(correction);
                    _dataService.MarkDeviceCorrectionsUploaded(new List<DeviceCorrection>{correction});
                }
                // Each session's upload is awaited before the next one starts.
                foreach (var selectedMeasurement in selectedMeasurements)
                {
                    try
                    {
                        await UploadSessionToCloud(selectedMeasurement);
                    }
                    catch (MeasurementUploadException e)
                    {
                        _logger.LogError("UploadSessionToCloud error: " + e.Message);
                        var errorMessage = e.IsServerError
                            ? e.Message
                            : string.Format(Resources.CloudError, e.Message);
                        CustomMessageBox.ShowErrorStatic(errorMessage, Resources.Error);
                        // The first failed session stops the loop; later sessions stay unuploaded
                        // and selected.
                        break;
                    }
                }
            }
            catch (MeasurementUploadException e)
            {
                // Server errors are shown as they come; other failures are wrapped in the generic
                // cloud error text.
                var errorMessage = e.IsServerError
                    ? e.Message
                    : string.Format(Resources.CloudError, e.Message);
                CustomMessageBox.ShowErrorStatic(errorMessage, Resources.Error);
            }

            // Uploads that other screens start later are not part of this progress
            _totalItemsToUpload = 0;
            IsLoading = false;
        }

        /// <summary>
        /// The flag is set and saved only after the cloud call returns. A thrown upload leaves the
        /// session marked as not uploaded.
        /// </summary>
        private async Task UploadSessionToCloud(MeasurementSession session)
        {
            var measurements = _dataService.GetAllMeasurementsForSession(session.ID);
            await _cloudService.UploadLabSessionWithAllMeasurements(session, measurements);
            // Setting IsUploaded to a non-zero value makes MeasurementSession_PropertyChanged skip
            // its own save, so the explicit update on the next line is the one that persists it.
            session.IsUploaded = 1;
            _dataService.UpdateMeasurementSession(session);
            NotifyOfPropertyChange(() => MeasurementSessions);
        }

        /// <summary>
        /// Publishes on the UI thread; a null value signals that progress has ended.
        /// </summary>
        private void ReportProgress(double? value)
        {
            Execute.OnUIThread(async () =>
            {
                await _eventAggregator.PublishOnCurrentThreadAsync(new DownloadProgressReport(value));
            });
        }


        /// <summary>
        /// Asks before patching the cloud copy. The local database save in
        /// MeasurementSession_PropertyChanged does not wait for this prompt and happens whatever
        /// the answer.
        /// </summary>
        private async void CloudMeasurementChanged(MeasurementSession session)
        {
            var msgBox = new CustomMessageBox();
            msgBox.ConfigureYesNo(Resources.MeasurementUpdateCloudMessage, Resources.MeasurementConfirmationTitle);
            // The result is read from the box's MessageBoxResult property after it closes.
            msgBox.ShowAndAwaitResult();
            if (msgBox.MessageBoxResult == CustomMessageBoxResult.Yes)
            {
                if (!_cloudService.IsInternetAvailable())
                {
                    CustomMessageBox.ShowNoInternetStatic();
                    return;
                }

                try
                {
                    IsLoading = true;
                    // Sends only the UUID, name, notes and hectolitre value.
                    await _cloudService.PatchMeasurementSession(session.Uuid!, session.Name!, session.Notes, session.Hectolitre);
                    IsLoading = false;
                }
                catch (Cloud.MeasurementUploadException e)
                {
                    IsLoading = false;
                    var errorMessage = e.IsServerError
                        ? e.Message
                        : string.Format(Resources.CloudError, e.Message);
                    CustomMessageBox.ShowErrorStatic(errorMessage, Resources.Error);
                }
            }
        }

        /// <summary>
        /// Adds the reported count to the running total, which triggers a progress report while an
        /// upload run is active.
        /// </summary>
        private void CloudItemsUploaded(int count)
        {
            itemsUploaded += count;
            _logger.LogDebug($"CloudItemsUploaded total items: {_totalItemsToUpload} uploaded: {itemsUploaded}");
        }
        
        /// <summary>
        /// Saves every property change of a listed session, except a change of IsUploaded to a
        /// non-zero value. Name or Notes changes on an uploaded session also offer a cloud patch.
        /// </summary>
        private void MeasurementSession_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _logger.LogDebug("MeasurementSession_PropertyChanged");
            if (sender is not MeasurementSession session) return;

            if (e.PropertyName == nameof(MeasurementSession.IsUploaded) && session.IsUploaded != 0)
                return;
            if (e.PropertyName is nameof(MeasurementSession.Notes) or nameof(MeasurementSession.Name))
            {
                if (session.IsUploaded == 1)
                {
                    // Not awaited, so the database save below runs while the prompt is still open.
                    CloudMeasurementChanged(session);
                }
            }
             _dataService.UpdateMeasurementSession(session);

        }
        
    }
    
}
