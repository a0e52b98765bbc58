/*
 * Shows the utilities for each device model, filters them by a search key and hands the selected
 * ones to later pages. A retrieval starts from a messenger message or the RetrieveUtilities
 * command. It copies the models into DeviceModels with empty utility lists, then streams each
 * model's utilities from the utility service and adds them on the UI dispatcher.
 * FilteredDeviceModels is rebuilt on every read from DeviceModels, FilterKey and IsFiltering; the
 * FilterKey setter and ExecuteFilterCommand switch IsFiltering and raise the list's change notice.
 * Navigation commands cancel the running retrieval before sending page-change messages, and
 * SelectedUtilities and HasSelectedUtilities are read live from DeviceModels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using WebInstaller.Model;
using WebInstaller.Messages;
using GalaSoft.MvvmLight.Messaging;
using System.Linq;
using WebInstaller.Services;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Async;

namespace WebInstaller.ViewModel
{
    public class UtilitySelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the utility streams, set once in the constructor.
        /// </summary>
        private IUtilityService _utilityService;
        private const int OS_ANYSERVER = 29;
        /// <summary>
        /// Token source of the latest retrieval run; each run replaces it, and cancel commands act
        /// on whichever source it holds at that moment.
        /// </summary>
        CancellationTokenSource _retrievalCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Imported by ordinal rather than by name; returns whether the running OS matches the
        /// given constant.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        /// <summary>
        /// Called inside the dispatcher call for each streamed utility, so the native call repeats
        /// once per utility.
        /// </summary>
        public static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }

        /// <summary>
        /// Models listed on the page; each retrieval run clears and refills it, and filtering and
        /// selection both read from it.
        /// </summary>
        public ObservableCollection<DeviceModel> DeviceModels { get; set; } = new ObservableCollection<DeviceModel>();

        public const string IsRetrievingPropertyName = "IsRetrieving";

        private bool _isRetrieving;

        /// <summary>
        /// Raises a change notice only on a real change; a run sets it true at its start, and only
        /// the run that owns the current token source sets it false.
        /// </summary>
        public bool IsRetrieving
        {
            get
            {
                return _isRetrieving;
            }

            set
            {
                if (_isRetrieving == value)
                {
                    return;
                }

                _isRetrieving = value;
                RaisePropertyChanged(IsRetrievingPropertyName);
            }
        }

        public const string IsFilteringPropertyName = "IsFiltering";

        private bool _isFiltering;

        /// <summary>
        /// When true, FilteredDeviceModels builds a filtered copy; when false, it returns
        /// DeviceModels itself.
        /// </summary>
        public bool IsFiltering
        {
            get
            {
                return _isFiltering;
            }

            set
            {
                if (_isFiltering == value)
                {
                    return;
                }

                _isFiltering = value;
                RaisePropertyChanged(IsFilteringPropertyName);
            }
        }

        public const string FilterKeyPropertyName = "FilterKey";
        private string _filterKey = "";
        /// <summary>
        /// The key the last filtered read was built with; the setter compares against it, ignoring
        /// case.
        /// </summary>
        private string _previousFilterKey = "";
        public string FilterKey
        {
            get
            {
                return _filterKey;
            }

            set
            {
                Set(FilterKeyPropertyName, ref _filterKey, value);
                // A key under three characters that differs from the last filtered key turns
                // filtering off, and it refreshes the list only if filtering was on; e.g. going
                // back from a filtered "scan" to "sc" switches the filter off and shows all models
                // again.
                if (_previousFilterKey.ToLower() != _filterKey.ToLower() && _filterKey.Length < 3)
                {
                    if (IsFiltering)
                    {
                        IsFiltering = false;
                        RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                    }
                    else
                    {
                        IsFiltering = false;
                    }
                }
                else if(_filterKey.Length >= 3)
                {
                    IsFiltering = false;
                    ExecuteFilterCommand();
                }
                // Clearing the key always ends with filtering off and a refreshed list, whatever
                // the branches above did.
                if (String.IsNullOrEmpty(_filterKey))
                {
                    IsFiltering = false;
                    RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                }
            }
        }

        public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";
        ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();

        public ObservableCollection<DeviceModel> FilteredDeviceModels
        {
            get
            {
                if (IsFiltering)
                {
                    // Each model is cloned and only the clone's Utilities property is reassigned,
                    // so the filter never edits the Utilities collections of the listed models.
                    var filteredModels = DeviceModels.Select(item => (DeviceModel)item.Clone()).ToList().Where(m => { 
                        // A model whose name contains the key keeps all its utilities; otherwise
                        // it is kept only if some utility's name or version contains the key, and
                        // only those utilities remain; e.g. key "smb" keeps a model that has "Scan
                        // to SMB", with just that utility.
                        if (m.Name.ToLower().Contains(FilterKey.ToLower())){
                            return true;
                        } else
                        {
                            m.Utilities = new ObservableCollection<Utility>(
                                m.Utilities.Where(c => c.Name.ToLower().Contains(FilterKey.ToLower())
                                || c.Version.ToLower().Contains(FilterKey.ToLower()))
                                );
                            return (m.Utilities.Count > 0);
                        }
                    }).ToList();
                    // Records the key this result was built from, for the setter's comparison.
                    _previousFilterKey = _filterKey;
                    return new ObservableCollection<DeviceModel>(filteredModels);
                } else
                {
                    // An unfiltered read returns the live collection, not a copy.
                    return DeviceModels;
                }
                
            }

            set
            {
                if (_filteredDeviceModels == value)
                {
                    return;
                }

                _filteredDeviceModels = value;
                RaisePropertyChanged(FilteredDeviceModelsPropertyName);
            }
        }

        /// <summary>
        /// Registers for messages right away, so the instance handles retrieval and selection
        /// messages from the first send after construction.
        /// </summary>
        public UtilitySelectionViewModel(IUtilityService utilityService)
        {
            this._utilityService = utilityService;
            RegisterReceivers();
        }

        RelayCommand<ObservableCollection<DeviceModel>> _retrieveUtilities;

        /// <summary>
        /// Created lazily once; its argument lists the models to fetch utilities for.
        /// </summary>
        public RelayCommand<ObservableCollection<DeviceModel>> RetrieveUtilities
        {
            get
            {
                return _retrieveUtilities
                    ?? (_retrieveUtilities = new RelayCommand<ObservableCollection<DeviceModel>>(ExecuteRetrieveUtilities));
            }
        }
        /// <summary>
        /// Replaces each ASCII digit with its Arabic-Indic form and the period with the Arabic
        /// decimal separator, e.g. "1.2.0" becomes "١٫٢٫٠"; other characters stay as they are.
        /// </summary>
        public string ToIndicDigits(string input)
        {
            input = input.Replace('0', '٠');
            input = input.Replace('1', '١');
            input = input.Replace('2', '٢');
            input = input.Replace('3', '٣');
            input = input.Replace('4', '٤');
            input = input.Replace('5', '٥');
            input = input.Replace('6', '٦');
            input = input.Replace('7', '٧');
            input = input.Replace('8', '٨');
            input = input.Replace('9', '٩');
            input = input.Replace('.', '٫');
            return input;
        }

        /// <summary>
        /// Runs as async void from the command, so callers don't wait for it and runs can overlap;
        /// the token-source checks decide which run owns IsRetrieving.
        /// </summary>
        async void ExecuteRetrieveUtilities(ObservableCollection<DeviceModel> models)
        {
            // Each run gets its own token source, so a cancel only affects the run in progress.
            // The run keeps its own: a later run replaces the field, and a cancelled run must not
            // read the later token nor clear the later busy flag.
            _retrievalCancellationTokenSource = new CancellationTokenSource();
            var cancellationTokenSource = _retrievalCancellationTokenSource;
            IsRetrieving = true;
            // Cleared and notified first, so HasSelectedUtilities reads false until new utilities
            // arrive.
            DeviceModels.Clear();
            RaisePropertyChanged(HasSelectedUtilitiesPropertyName);
            // Iterates a copy of the argument; each model's Utilities is replaced with an empty
            // list before the model is listed, which drops earlier utilities and their selection.
            foreach (DeviceModel model in models.ToList())
            {
                model.Utilities = new ObservableCollection<Utility>();
                DeviceModels.Add(model);
            }
            // A snapshot, since a later run clears DeviceModels while this one may still run.
            foreach (DeviceModel model in DeviceModels.ToList())
            {
                // Models are fetched one after another, and the service also gets the token; with
                // ConfigureAwait(false) the later code may run off the UI thread, which is why
                // additions go through the dispatcher.
                await _utilityService.GetUtilities(model, cancellationTokenSource.Token).ForEachAsync(utility =>
                {
                    // Checked for every item: a cancelled run skips each remaining item, and it
                    // clears the busy flag only if no newer run has replaced its token source.
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        if (cancellationTokenSource == _retrievalCancellationTokenSource)
                        {
                            IsRetrieving = false;
                        }
                        return;
                    }
                    // Invoke waits until the UI thread has added the item, so additions keep the
                    // stream's order.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Under an Arabic UI culture the version is shown in Arabic-Indic digits,
                        // and filtering then matches against that rewritten text.
                        if (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                        {
                            utility.Version = ToIndicDigits(utility.Version);
                        }
                        // On server editions, two utilities, matched by their English names, are
                        // left out of the list.
                        if (IsWindowsServer())
                        {
                            //Quick Network Setup & Scan to SMB are removed from Windows Utilities
                            if (utility.EnglishName != "Quick Network Setup" && utility.EnglishName != "Scan to SMB")
                            {
                                model.Utilities.Add(utility);
                            }
                        }
                        else
                        {
                            model.Utilities.Add(utility);
                        }
                        // Raised again after each addition so that bindings re-read
                        // HasSelectedUtilities.
                        RaisePropertyChanged(HasSelectedUtilitiesPropertyName);
                    });
                }).ConfigureAwait(false);
            }
            // Only the run whose source is still current clears the busy flag; an older run that
            // finishes late leaves the newer run's flag alone.
            if (cancellationTokenSource == _retrievalCancellationTokenSource)
            {
                IsRetrieving = false;
            }
        }

        RelayCommand _cancelRetrieveCommand;
        public RelayCommand CancelRetrieveCommand
        {
            get
            {
                return _cancelRetrieveCommand
                    ?? (_cancelRetrieveCommand = new RelayCommand(ExecuteCancelRetrieveCommand));
            }
        }

        /// <summary>
        /// Cancels only the latest run's source; older runs hold sources the field no longer points
        /// to.
        /// </summary>
        void ExecuteCancelRetrieveCommand()
        {
            _retrievalCancellationTokenSource.Cancel();
        }
        RelayCommand _nextPageCommand;
        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand
                    ?? (_nextPageCommand = new RelayCommand(() =>
                    {
                        // Retrieval is cancelled first so that utilities stop streaming into the
                        // page being left.
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Messages.Page.UTILITYPREPERATIONPROGRESS));
                        // SelectedUtilities is deferred, so it reads DeviceModels whenever the
                        // receiver enumerates it.
                        Messenger.Default.Send(new PrepareUtilitiesMessage(SelectedUtilities));
                    }));
            }
        }

        RelayCommand _packagePageCommand;
        public RelayCommand PackagePageCommand
        {
            get
            {
                return _packagePageCommand
                    ?? (_packagePageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Messages.Page.PACKAGINGPROGRESS));
                        // The packaging page packages components: each selected utility goes as one.
                        Messenger.Default.Send(new PackageComponentsMessage(SelectedUtilities.Select(u => new Component
                        {
                            Id = u.Id,
                            Name = u.Name,
                            Version = u.Version,
                            PackageUrl = u.PackageUrl,
                            EntryPoint = u.EntryPoint,
                            DeviceModel = u.DeviceModel
                        }).ToList()));
                    }));
            }
        }

        RelayCommand _prevPageCommand;
        public RelayCommand PrevPageCommand
        {
            get
            {
                return _prevPageCommand
                    ?? (_prevPageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Messages.Page.DEVICESELECTION));
                    }));
            }
        }

        RelayCommand _filterCommand;

        public RelayCommand FilterCommand
        {
            get
            {
                return _filterCommand
                    ?? (_filterCommand = new RelayCommand(ExecuteFilterCommand));
            }
        }

        void ExecuteFilterCommand()
        {
            // Flips filtering; turning it off while a key is present clears the key, which runs
            // the FilterKey setter's empty-key path before the final notice.
            IsFiltering = !IsFiltering;
            if (!IsFiltering && !String.IsNullOrEmpty(FilterKey)) {
                FilterKey = "";
            }
            RaisePropertyChanged(FilteredDeviceModelsPropertyName);
        }


        public IEnumerable<Utility> SelectedUtilities
        {
            get
            {
                // Deferred, so each enumeration reads the current DeviceModels, not the filtered
                // copies.
                return DeviceModels.SelectMany(c => c.Utilities).Where(c => c.IsSelected);
            }
        }

        public const string HasSelectedUtilitiesPropertyName = "HasSelectedUtilities";
        public bool HasSelectedUtilities
        {
            get
            {
                // Recomputed on every read; its change notice is raised by hand during retrieval
                // and on TOGGLEUTILITYSELECTION messages.
                return DeviceModels.SelectMany(c => c.Utilities).Any(c => c.IsSelected);
            }
        }

        void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<RetrieveUtilitiesMessage>(this, HandleRetrieveUtilitiesMessage);
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            switch (message)
            {
                case GenericActionMessage.STARTRETRIEVEUTILITIES:
                    // Retrieves again for the models listed now; a copy, as retrieval clears them.
                    RetrieveUtilities.Execute(new ObservableCollection<DeviceModel>(DeviceModels));
                    break;
                // Sent when a selection changes, so only the derived flag needs a refresh.
                case GenericActionMessage.TOGGLEUTILITYSELECTION:
                    RaisePropertyChanged(HasSelectedUtilitiesPropertyName);
                    break;
            }
        }

        void HandleRetrieveUtilitiesMessage(RetrieveUtilitiesMessage message)
        {
            // Copies the message's models so the command gets its own collection.
            RetrieveUtilities.Execute(new ObservableCollection<DeviceModel>(message.Models));
        }

        void UnregisterReceivers()
        {
            // Stops this instance from receiving the two message types that RegisterReceivers
            // subscribed to.
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<RetrieveUtilitiesMessage>(this);
        }

    }
}
