/*
 * Backs the page where components are picked for the device models chosen earlier. It fills
 * DeviceModels from IComponentService, filters them by a typed key, keeps selection rules between
 * components, and hands the chosen set to the install or packaging page. A retrieval is started by
 * RetrieveComponentsMessage or by STARTRETRIEVECOMPONENTS. It streams each model's components onto
 * the UI thread, drops components whose driver prerequisite is absent, then applies the start-up
 * selection rules. Later clicks arrive as SelectComponentMessage and go through
 * HandleSelectComponentMessage. IsPackageModeEnabled changes several of those rules, and every
 * navigation command cancels a running retrieval before it sends its messages through
 * Messenger.Default.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Async;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Globalization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Services;
using WebInstaller.Model;
using WebInstaller.Messages;
using GalaSoft.MvvmLight.Ioc;

namespace WebInstaller.ViewModel
{
    public class ComponentSelectionViewModel : ViewModelBase
    {
        private IComponentService _componentService;

        /// <summary>
        /// Models shown on the page. Retrieval clears and refills it, and the selection rules scan
        /// it for same-named components in other models. FilteredDeviceModels returns this very
        /// collection whenever no filter is active.
        /// </summary>
        public ObservableCollection<DeviceModel> DeviceModels { get; set; } = new ObservableCollection<DeviceModel>();
        public const string IsRetrievingPropertyName = "IsRetrieving";
        private bool _isRetrieving = false;
        public const string IsFilteringPropertyName = "IsFiltering";
        private bool _isFiltering = false;
        public const string FilterKeyPropertyName = "FilterKey";
        private string _filterKey = "";
        public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";
        /// <summary>
        /// Key last applied by the FilteredDeviceModels getter. The FilterKey setter compares the
        /// new key with it, ignoring case, to decide whether a short key should switch filtering
        /// off.
        /// </summary>
        private string _previousFilterKey = "";
        private ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();

        /// <summary>
        ///     IsRetrieving Property with Notifier
        /// </summary>
        public bool IsRetrieving
        {
            get
            {
                return _isRetrieving;
            }

            set
            {
                Set(IsRetrievingPropertyName, ref _isRetrieving, value);
            }
        }

        /// <summary>
        ///     IsFiltering Property with Notifier
        /// </summary>
        public bool IsFiltering
        {
            get
            {
                return _isFiltering;
            }

            set
            {
                Set(IsFilteringPropertyName, ref _isFiltering, value);
            }
        }

        /// <summary>
        ///     FilterKey Property with Notifier
        /// </summary>
        public string FilterKey
        {
            get
            {
                return _filterKey;
            }

            set
            {
                // Keys of three or more characters filter, and shorter keys switch filtering off.
                // Example: setting "pcl" forces IsFiltering to false, and ExecuteFilterCommand
                // then toggles it to true and raises FilteredDeviceModels; the getter filters and
                // stores "pcl". Deleting a letter gives "pc", which differs and is short, so
                // filtering stops and the view reloads the full list.
                Set(FilterKeyPropertyName, ref _filterKey, value);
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
                else if (_filterKey.Length >= 3)
                {
                    // Reset first so the toggle in ExecuteFilterCommand always lands on true, even
                    // when a longer key arrives while filtering is already on.
                    IsFiltering = false;
                    ExecuteFilterCommand();
                }
                // An empty key always raises FilteredDeviceModels again, so the view returns to
                // the full list even when the branches above raised nothing.
                if (String.IsNullOrEmpty(_filterKey))
                {
                    IsFiltering = false;
                    RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                }
            }
        }

        /// <summary>
        ///     FilteredDeviceModels Property with Notifier
        /// </summary>
        public ObservableCollection<DeviceModel> FilteredDeviceModels
        {
            get
            {
                // Each read recomputes the result from DeviceModels, so the view sees the current
                // components at the moment it reads.
                if (IsFiltering)
                {
                    // Works on clones: the component list is replaced on the clone, and the models
                    // in DeviceModels keep their full lists.
                    var clonedModels = DeviceModels.Select(item => (DeviceModel)item.Clone()).ToList();
                    var filtered = clonedModels.Where(m =>
                    {
                        // Matching ignores case. A model whose name contains the key keeps all its
                        // components; otherwise only components whose name or version contains the
                        // key stay, and the model is dropped if none remain. Example: with key
                        // "pcl", a model holding "PCL Driver" and "Status Monitor" is shown with
                        // only "PCL Driver".
                        if (m.Name.ToLower().Contains(FilterKey.ToLower()))
                        {
                            return true;
                        }
                        m.Components = new ObservableCollection<Component>(m.Components.Where(c =>
                            c.Name.ToLower().Contains(FilterKey.ToLower()) || c.Version.ToLower().Contains(FilterKey.ToLower())));
                        return m.Components.Count > 0;
                    }).ToList();
                    // Recorded here, when a filter is actually computed, and not in the FilterKey
                    // setter.
                    _previousFilterKey = _filterKey;
                    return new ObservableCollection<DeviceModel>(filtered);
                }
                // The live collection is returned, so components added during retrieval appear
                // without a further notification.
                return DeviceModels;
            }

            set
            {
                Set(FilteredDeviceModelsPropertyName, ref _filteredDeviceModels, value);
            }
        }


        /// <summary>
        ///     Constructors
        /// </summary>
        /// <param name="componentService"></param>
        public ComponentSelectionViewModel(IComponentService componentService)
        {
            // Registration happens in the constructor, so the instance receives Messenger.Default
            // messages as soon as it exists.
            _componentService = componentService;
            RegisterReceivers();
        }

        /// <summary>
        ///     RetrieveComponents RelayCommand
        /// </summary>
        RelayCommand<ObservableCollection<DeviceModel>> _retrieveComponents;
        /// <summary>
        ///     Gets the RetrieveComponents
        /// </summary>
        public RelayCommand<ObservableCollection<DeviceModel>> RetrieveComponents
        {
            get
            {
                // Created on first read and cached, so every binding and caller shares one command
                // instance; the other command properties below follow the same pattern.
                return _retrieveComponents
                    ?? (_retrieveComponents = new RelayCommand<ObservableCollection<DeviceModel>>(ExecuteRetrieveComponents));
            }
        }

        /// <summary>
        /// Maps each ASCII digit to the Unicode Arabic-Indic digit of the same value (0x660 plus
        /// the digit) and '.' to the Arabic decimal separator. Other characters are kept. Example:
        /// "2.10" becomes "٢٫١٠".
        /// </summary>
        public string ToIndicDigits(string input)
        {
            input = input.Replace('0', (char)(0x660)).Replace('1', (char)(0x661)).Replace('2', (char)(0x662)).Replace('3', (char)(0x663)).Replace('4', (char)(0x664));
            input = input.Replace('5', (char)(0x665)).Replace('6', (char)(0x666)).Replace('7', (char)(0x667)).Replace('8', (char)(0x668)).Replace('9', (char)(0x669)).Replace('.', (char)(0x66B));

            return input;
        }

        [HandleProcessCorruptedStateExceptions]
        async void ExecuteRetrieveComponents(ObservableCollection<DeviceModel> models)
        {
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                // Clearing the key runs the FilterKey setter, which switches filtering off, so the
                // view shows DeviceModels while it is being refilled.
                FilterKey = "";
                // A fresh token source for each retrieval, so a cancel from an earlier run does
                // not stop this one. The run keeps its own: a later run replaces the field, and a
                // cancelled run must not read the later token nor clear the later busy flag.
                _retrievalCancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource = _retrievalCancellationTokenSource;
                IsRetrieving = true;
                DeviceModels.Clear();
                // Raised right after the clear, so the page sees no selection while the list is
                // empty.
                RaisePropertyChanged(HasSelectedComponentsPropertyName);
                foreach (var d in models.ToList())
                {
                    DeviceModels.Add(d);
                    // Components are cleared because the same model instances are reused between
                    // retrievals; without this a second retrieval would list every component
                    // twice. The utility page's utilities are cleared too, as IsAllSelected and
                    // SelectAllCommand act on utilities whenever there are any.
                    d.Components.Clear();
                    d.Utilities.Clear();
                }
                // Awaited to completion before any model's components are requested.
                await _componentService.RefreshInstalledList(cancellationTokenSource.Token);
                foreach (var model in DeviceModels.ToList())
                {
                    // Components arrive as an async stream per model, one model after another.
                    // Each one is added through the UI dispatcher, because ConfigureAwait(false)
                    // lets the code after this await continue off the UI thread while the
                    // collections stay bound to the view.
                    await _componentService.GetComponents(model, cancellationTokenSource.Token).ForEachAsync(component =>
                    {
                        // After a cancel, the remaining streamed items are skipped instead of
                        // added.
                        if (cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            if (cancellationTokenSource == _retrievalCancellationTokenSource)
                            {
                                IsRetrieving = false;
                            }
                            return;
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // For an Arabic UI culture the version is rewritten on the component
                            // itself before it is listed, so the filter then matches versions
                            // against these converted digits.
                            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                            {
                                component.Version = ToIndicDigits(component.Version);
                            }
                            
                            model.Components.Add(component);
                        });
                    }).ConfigureAwait(false);
                    // Pruning runs before the selection checks, so removed components play no part
                    // in them.
                    RemoveComponentsWithUnsupportedPrerequisites(model);
                    // Checks run in list order on the UI thread. A check may deselect a same-named
                    // peer, and a later check then sees that peer already deselected.
                    foreach (var comp in model.Components)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CheckIfPreviousComponentIsCheckedOrShouldBeDisabled(comp);
                            RaisePropertyChanged(HasSelectedComponentsPropertyName);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so nothing reaches the caller of this
                // async void method; the busy flag is still cleared below.
                Serilog.Log.Error(ex, "Error while searching for components");
            }
            if (cancellationTokenSource == _retrievalCancellationTokenSource)
            {
                IsRetrieving = false;
            }
        }

        /// <summary>
        /// Removes every component of the model that names a driver prerequisite the model does not
        /// list.
        /// </summary>
        void RemoveComponentsWithUnsupportedPrerequisites(DeviceModel model)
        {
            // Iterates a snapshot because components are removed along the way. Each check sees
            // earlier removals, so a component whose required driver was pruned before it is
            // pruned too.
            foreach (var comp in model.Components.ToList())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (comp.PrerequisiteComponents.Any())
                    {
                        foreach (var prereqComp in comp.PrerequisiteComponents)
                        {
                            // Only prerequisite names containing "driver", in any case, can cause
                            // removal, and presence is judged by exact name. Example: a component
                            // needing "PCL Driver" goes when no component is named exactly that;
                            // non-driver prerequisites never remove anything here.
                            if (prereqComp.ToLower().Contains("driver") && !model.Components.Any(c => c.Name == prereqComp))
                            {
                                model.Components.Remove(comp);
                            }
                        }
                    }
                });
            }

         }
        /// <summary>
        ///     CancelRetrieveCommand RelayCommand
        /// </summary>
        RelayCommand _cancelRetrieveCommand;
        /// <summary>
        ///     Gets the CancelRetrieveCommand
        /// </summary>
        public RelayCommand CancelRetrieveCommand
        {
            get
            {
                return _cancelRetrieveCommand
                    ?? (_cancelRetrieveCommand = new RelayCommand(ExecuteCancelRetrieveCommand));
            }
        }

        void ExecuteCancelRetrieveCommand()
        {
            // The field is initialised with a source, so this works before any retrieval has run.
            _retrievalCancellationTokenSource.Cancel();
        }

        /// <summary>
        ///     NextPageCommand RelayCommand
        /// </summary>
        RelayCommand _nextPageCommand;
        /// <summary>
        ///     Gets the NextPageCommand
        /// </summary>
        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand
                    ?? (_nextPageCommand = new RelayCommand(() =>
                    {
                        // Retrieval is cancelled first so no further component is added after the
                        // page changes. SelectedComponents is passed as a deferred query,
                        // evaluated whenever the receiver enumerates it.
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Page.INSTALLATIONPROGRESS));
                        Messenger.Default.Send(new InstallComponentsMessage(SelectedComponents));
                    }));
            }
        }

        /// <summary>
        ///     PackagePageCommand RelayCommand
        /// </summary>
        RelayCommand _packagePageCommand;
        /// <summary>
        ///     Gets the PackagePageCommand
        /// </summary>
        public RelayCommand PackagePageCommand
        {
            get
            {
                return _packagePageCommand
                    ?? (_packagePageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        foreach (Component c in SelectedComponents)
                        {
                            // Prerequisite marks are cleared on the selected components before
                            // they are handed to packaging.
                            c.IsPrerequisite = false;
                        }
                        Messenger.Default.Send(new ChangePageMessage(Page.PACKAGINGPROGRESS));
                        Messenger.Default.Send(new PackageComponentsMessage(SelectedComponents));
                    }));
            }
        }


        public const string IsPackagingVisiblePropertyName = "IsPackagingVisible";
        public bool IsPackagingVisible
        {
            get
            {
                // Packaging is offered only while the UsePredefined setting is off. No change
                // notification is raised for this property.
                return !WebInstaller.Properties.Settings.Default.UsePredefined;
            }
        }

        /// <summary>
        ///     IsPackageModeEnabled Property with Notifier
        /// </summary>
        public const string IsPackageModeEnabledPropertyName = "IsPackageModeEnabled";
        private bool _isPackageModeEnabled;
        public bool IsPackageModeEnabled
        {
            get
            {
                return _isPackageModeEnabled;
            }

            set
            {
                // SendSetPackageModeMessage runs on every assignment, even when the value is
                // unchanged, so the rules it re-applies run again each time.
                Set(ref _isPackageModeEnabled, value);
                SendSetPackageModeMessage();
            }
        }

        /// <summary>
        ///     PrevPageCommand RelayCommand
        /// </summary>
        RelayCommand _prevPageCommand;
        /// <summary>
        ///     Gets the PrevPageCommand
        /// </summary>
        public RelayCommand PrevPageCommand
        {
            get
            {
                return _prevPageCommand
                    ?? (_prevPageCommand = new RelayCommand(() =>
                    {
                        CancelRetrieveCommand.Execute(null);
                        Messenger.Default.Send(new ChangePageMessage(Page.DEVICESELECTION));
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
            // Toggles filtering. When it turns off, a non-empty key is cleared, and the view is
            // told to reload either way.
            IsFiltering = !IsFiltering;
            if (!IsFiltering)
            {
                if (!String.IsNullOrEmpty(FilterKey))
                {
                    // Re-enters the FilterKey setter, which raises FilteredDeviceModels once for
                    // the empty key; the line below raises it again.
                    FilterKey = "";
                }
            }           
            RaisePropertyChanged(FilteredDeviceModelsPropertyName);
        }

        public IEnumerable<Component> SelectedComponents
        {
            get
            {
                // In package mode every selected component counts, installed ones included;
                // otherwise installed components are left out. Both are deferred queries, re-run
                // on each enumeration.
                if (IsPackageModeEnabled)
                {
                    return
                    from c in DeviceModels.SelectMany(c => c.Components)
                    where c.IsSelected
                    select c;
                }
                return
                from c in DeviceModels.SelectMany(c => c.Components)
                where c.IsSelected && !(c.Status == InstallationStatus.INSTALLED)
                select c;
            }
        }

        public IEnumerable<DeviceModel> SelectedDevicesWithDataCollection
        {
            get
            {
                // Models with at least one selected component that has data collection.
                return
                from d in DeviceModels
                where (from c in d.Components where c.IsSelected && c.HasDataCollection select c).Any()
                select d;
            }
        }


        public const string HasSelectedComponentsPropertyName = "HasSelectedComponents";
        public bool HasSelectedComponents
        {
            get
            {
                // A computed value with no backing field, so HasSelectedComponentsPropertyName is
                // raised by hand wherever selection may change.
                return SelectedComponents.Count() > 0;
            }
        }

        private void RegisterReceivers()
        {
            // Three message types are handled. GenericActionMessage values other than the two in
            // HandleGenericMessage are ignored.
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<RetrieveComponentsMessage>(this, HandleRetrieveComponentsMessage);
            Messenger.Default.Register<SelectComponentMessage>(this, HandleSelectComponentMessage);
        }

        private void HandleGenericMessage(GenericActionMessage message)
        {
            switch (message)
            {
                case GenericActionMessage.STARTRETRIEVECOMPONENTS:
                    // Retrieves again for the models listed now; a copy, as retrieval clears them.
                    RetrieveComponents.Execute(new ObservableCollection<DeviceModel>(DeviceModels));
                    break;
                case GenericActionMessage.TOGGLECOMPONENTSELECTION:
                    RaisePropertyChanged(HasSelectedComponentsPropertyName);
                    break;
            }
        }

        private void HandleRetrieveComponentsMessage(RetrieveComponentsMessage message)
        {
            // Turning package mode off first broadcasts the mode and re-applies the driver rules
            // to the models still listed, before retrieval replaces them.
            IsPackageModeEnabled = false;

            RetrieveComponents.Execute(new ObservableCollection<DeviceModel>(message.Models));
        }

        /// <summary>
        /// Re-applies the selection rules after a component's selection changed, in three stages:
        /// same-named peers in its own model, copies of a utility in other models, then its
        /// prerequisites. Each stage broadcasts TOGGLECOMPONENTCHECKABLE and updates
        /// HasSelectedComponents.
        /// </summary>
        private void HandleSelectComponentMessage(SelectComponentMessage message)
        {
            Component selectedComponent = message.Component;
            foreach (var devModel in DeviceModels)
            {
                if (devModel.Equals(selectedComponent.DeviceModel))
                {
                    foreach (var component in devModel.Components)
                    {
                        // Printers and scanners are exempt, so several same-named ones can be
                        // selected together.
                        if (component.Type == ComponentType.PRINTER) continue;
                        else if (component.Type == ComponentType.SCANNER) continue;
                        else if (component.Name.Equals(selectedComponent.Name) && !component.Equals(selectedComponent))
                        {
                            // Same-named components in one model exclude each other. Selecting one
                            // disables the rest and, outside package mode, deselects them; in
                            // package mode they stay selected while disabled. Deselecting it
                            // re-enables them.
                            component.IsEnabled = !selectedComponent.IsSelected;
                            if (!component.IsEnabled)
                                if(!IsPackageModeEnabled) component.SetIsSelectedWithoutToggle(false);
                        }
                    }
                }
            }
            SendToggleComponentCheckableMessage();
            RaisePropertyChanged(HasSelectedComponentsPropertyName);
            // A utility may be selected in only one model, so its copies in the other models are
            // disabled while it is selected.
            if (selectedComponent.Type == ComponentType.UTIL)
            {
                foreach (var devModel in DeviceModels)
                {
                    if (!devModel.Equals(selectedComponent.DeviceModel))
                    {
                        foreach (var component in devModel.Components)
                        {
                            if (component.Name.Equals(selectedComponent.Name))
                            {
                                if (!component.IsSelected)
                                {
                                    component.IsEnabled = !selectedComponent.IsSelected;
                                    if (!component.IsEnabled) component.SetIsSelectedWithoutToggle(false);
                                }
                                else
                                {
                                    // A copy already selected in another model wins, and the
                                    // component that triggered this message is disabled instead.
                                    selectedComponent.IsEnabled = false;
                                }
                            }
                        }
                    }
                }
                SendToggleComponentCheckableMessage();
                RaisePropertyChanged(HasSelectedComponentsPropertyName);
            }
            if (selectedComponent.PrerequisiteComponents.Count() > 0)
            {
                if (selectedComponent.IsSelected)
                {
                    // Only prerequisites in the component's own model are considered.
                    foreach (var component in selectedComponent.DeviceModel.Components)
                    {
                        if (selectedComponent.PrerequisiteComponents.Contains(component.Name))
                        {
                            // In package mode an installed or disabled prerequisite is still
                            // forced on and marked, because packaging includes installed
                            // components. Outside package mode an installed prerequisite is
                            // deselected, and a disabled one that is not installed is left as it
                            // is.
                            if(component.IsInstalled || !component.IsEnabled)
                            {
                                if (IsPackageModeEnabled)
                                {
                                    component.IsEnabled = false;
                                    component.IsSelected = true;
                                    component.IsPrerequisite = true;
                                }
                                else if (component.IsInstalled)
                                {
                                    component.IsSelected = false;
                                }

                            }
                            else
                            {
                                // A prerequisite that is enabled and not installed is forced on,
                                // locked and marked.
                                component.IsEnabled = false;
                                component.IsSelected = true;
                                component.IsPrerequisite = true;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var component in selectedComponent.DeviceModel.Components)
                    {
                        // A prerequisite that another selected component still needs stays as it is.
                        if (selectedComponent.PrerequisiteComponents.Contains(component.Name)
                            && !selectedComponent.DeviceModel.Components.Any(c => c.IsSelected && c.PrerequisiteComponents.Contains(component.Name)))
                        {
                            // An installed prerequisite changes only while it is disabled. Outside
                            // package mode it stays deselected, and in package mode it follows the
                            // triggering component's selection.
                            if (component.IsInstalled)
                            {
                                if (!component.IsEnabled)
                                {
                                    if (IsPackageModeEnabled)
                                    {
                                        if (selectedComponent.IsSelected)
                                        {
                                            component.IsEnabled = false;
                                            component.IsSelected = true;
                                            component.IsPrerequisite = true;
                                        }
                                        else
                                        {
                                            component.IsEnabled = true;
                                            component.IsSelected = false;
                                            component.IsPrerequisite = false;
                                        }
                                    }
                                    else if (component.IsInstalled)
                                    {
                                        component.IsSelected = false;
                                    }
                                }
                            }
                            else
                            {
                                // A prerequisite that is not installed is released completely:
                                // enabled, deselected and unmarked.
                                component.IsEnabled = true;
                                component.IsSelected = false;
                                component.IsPrerequisite = false;
                            }
                        }
                    }
                    // Runs the handler again for every selected same-named component in another
                    // model, so its rules are applied over the changes above. Those components are
                    // selected, so the nested calls never reach this branch and the recursion
                    // stops after one level.
                    foreach (var devModel in DeviceModels)
                    {
                        if (!devModel.Equals(selectedComponent.DeviceModel))
                        {
                            foreach (var component in devModel.Components)
                            {
                                if (component.Name == selectedComponent.Name && component.IsSelected)
                                {
                                    HandleSelectComponentMessage(new SelectComponentMessage(component));
                                }
                            }
                        }
                    }
                }
                SendToggleComponentCheckableMessage();
            }
        }

        /// <summary>
        /// Start-up counterpart of HandleSelectComponentMessage, run once per component after
        /// retrieval. Only components that are already selected can change their peers or
        /// prerequisites.
        /// </summary>
        private void CheckIfPreviousComponentIsCheckedOrShouldBeDisabled(Component component)
        {
            // A component that can't be checked is deselected unless it is a prerequisite, and
            // nothing else is applied to it.
            if (!component.IsCheckable && !component.IsPrerequisite)
            {
                component.SetIsSelectedWithoutToggle(false);
                return;
            }
            if (component.IsSelected)
            {
                foreach (var devModel in DeviceModels)
                {
                    if (devModel.Equals(component.DeviceModel))
                    {
                        foreach (var c in devModel.Components)
                        {
                            // Printer can have multiple instances and we should treat each separately
                            if (c.Type == ComponentType.PRINTER) continue;
                            else if (c.Type == ComponentType.SCANNER) continue;
                            else if (c.Name.Equals(component.Name) && !c.Equals(component))
                            {
                                // Outside package mode a result of zero or less keeps this
                                // component and disables and deselects the other; a result above
                                // zero moves the selection to the other. Example: A1 and A2 are
                                // both selected, and A1 compared with A2 gives -1, so A2 is
                                // disabled and deselected, and the later check on A2 skips this
                                // block because A2 is no longer selected. In package mode both
                                // keep their state.
                                int result = component.CompareVersion(c);
                                if (!IsPackageModeEnabled && result <= 0)
                                {
                                    c.IsEnabled = false;
                                    c.SetIsSelectedWithoutToggle(false);
                                }
                                else if (!IsPackageModeEnabled && result > 0)
                                {
                                    component.SetIsSelectedWithoutToggle(false);
                                    component.IsEnabled = false;
                                    c.IsEnabled = true;
                                    c.SetIsSelectedWithoutToggle(true);
                                }
                            }
                        }
                    }
                }
            }
            SendToggleComponentCheckableMessage();
            // Copies of a utility in the other models are gathered by exact name.
            if (component.Type == ComponentType.UTIL)
            {
                List<Component> currentCompInOtherModels = new List<Component>();
                foreach (var devModel in DeviceModels)
                {
                    if (!devModel.Equals(component.DeviceModel))
                    {
                        foreach (var c in devModel.Components)
                        {
                            if (c.Name.Equals(component.Name))
                            {
                                currentCompInOtherModels.Add(c);
                            }
                        }
                    }
                }
                // Models are filled one after another, so the first model's recommended utility is
                // checked while later models are still empty and gets selected. Each later model's
                // copy then finds it selected here and is disabled and deselected.
                if (currentCompInOtherModels.Any(c => c.IsSelected))
                {
                    component.IsEnabled = false;
                    component.SetIsSelectedWithoutToggle(false);
                    SendToggleComponentCheckableMessage();
                }
                else if (component.IsRecommended)
                {
                    currentCompInOtherModels.ForEach(c =>
                    {
                        c.IsEnabled = false;
                    });
                    component.IsEnabled = true;
                    component.SetIsSelectedWithoutToggle(true);
                    SendToggleComponentCheckableMessage();
                }
            }
            // Unlike HandleSelectComponentMessage, only prerequisites that are enabled and not
            // installed are forced on; installed ones are left untouched.
            if (component.PrerequisiteComponents.Count() > 0)
            {
                if (component.IsSelected)
                {
                    foreach (var comp in component.DeviceModel.Components)
                    {
                        if (component.PrerequisiteComponents.Contains(comp.Name) && !comp.IsInstalled && comp.IsEnabled)
                        {
                            comp.IsEnabled = false;
                            comp.SetIsSelectedWithoutToggle(true);
                            comp.IsPrerequisite = true;
                        }
                    }
                }
                SendToggleComponentCheckableMessage();
            }
        }

        private void SendToggleComponentCheckableMessage()
        {
            // Broadcasts TOGGLECOMPONENTCHECKABLE. HandleGenericMessage has no case for this
            // value, so only other receivers react to it.
            Messenger.Default.Send(GenericActionMessage.TOGGLECOMPONENTCHECKABLE);
        }

        

        private void SendSetPackageModeMessage()
        {
            // Broadcasts the new mode, then runs the selection handler again for each selected
            // component named below, so its prerequisite rules follow the mode.
            Messenger.Default.Send(new SetPackageModeMessage(IsPackageModeEnabled));
            foreach (var devModel in DeviceModels)
            {
                foreach (var component in devModel.Components)
                {
                    if (component.Name == "KX DRIVER" && component.IsSelected)
                    {
                        HandleSelectComponentMessage(new SelectComponentMessage(component));
                    }
                }
            }
            // This instance receives the message too and raises HasSelectedComponents, since the
            // mode changes what SelectedComponents counts.
            Messenger.Default.Send(GenericActionMessage.TOGGLECOMPONENTSELECTION);
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
            Messenger.Default.Unregister<RetrieveComponentsMessage>(this);
            Messenger.Default.Unregister<SelectComponentMessage>(this);
        }

        /// <summary>
        /// Holds the source of the latest retrieval; ExecuteRetrieveComponents replaces it at the
        /// start of each run.
        /// </summary>
        private CancellationTokenSource _retrievalCancellationTokenSource = new CancellationTokenSource();
    }
}
