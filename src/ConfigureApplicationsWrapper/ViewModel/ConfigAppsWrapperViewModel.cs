/*
 * Backs the instrument-type window. It wraps each configured family model in a selectable item,
 * keeps at most one item marked as selected as the list selection changes, and on command starts
 * the external configuration tool for the chosen type. The launch runs on a background task that
 * finds the tool's folder from the registry by product family. It starts the tool with the model
 * number as argument and, when asked, closes the window on its dispatcher. Both the selection
 * logic and the launch read the shared window's list control directly.
 */
using Agilent.SA.Application.ResourceCatalog;
using Agilent.SA.Utils;
using ConfigureApplicationsWrapper.Model;
using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Xsa.InstConfiguration;

namespace ConfigureApplicationsWrapper.ViewModel
{
    class ConfigAppsWrapperViewModel
    {
        private MainWindow _mainWindow;
        /// <summary>
        /// This is built when the field is initialized, so the configuration singleton must already
        /// exist when this view model is constructed.
        /// </summary>
        private InstrumentTypeListModel _instrumentTypeList = new InstrumentTypeListModel();
        private RelayCommand _launchConfigureApplications;

        private ObservableCollection<InstrumentTypeVM> _instrumentTypeVMList = new ObservableCollection<InstrumentTypeVM>();

        public ConfigAppsWrapperViewModel(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            InitialVMviaModel();
        }


        public ICommand LaunchConfigureApplications
        {
            get
            {
                // The command is created once and cached. Its can-execute delegate always returns
                // true, so the button stays enabled and a missing selection is handled inside
                // DoLaunchConfigureApplications.
                return _launchConfigureApplications ??
                    (_launchConfigureApplications = new RelayCommand(
                                             () => DoLaunchConfigureApplications(),
                                             () => true));
            }
        }

        public void DoLaunchConfigureApplications()
        {
            InstrumentTypeVM selectedTypeVM = null;
            // Scans the list control's items and takes the first one whose IsSelected flag is set;
            // the radio buttons bind to that flag.
            foreach (object item in _mainWindow._instrumentTypeList.Items)
            {
                InstrumentTypeVM typeVM = item as InstrumentTypeVM;
                if (typeVM != null && typeVM.IsSelected)
                {
                    selectedTypeVM = typeVM;
                    break;
                }
            }

            if (selectedTypeVM == null)
            {
                System.Windows.MessageBox.Show("Please select one instrument type firstly!",
                    "No instrument type is selected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            InvokeConfigureApplications(selectedTypeVM, true);
        }

        public void InvokeConfigureApplications(InstrumentTypeVM typeVM, bool exitAfterLaunch)
        {
            string configureApplicationsName = "ConfigureApplications.exe";
            // Only the part before the first slash picks the product family: for the model number
            // "M1/M2" the family comes from "M1".
            string[] modelNumberParts = typeVM.ModelNumber.Split(new char[] { '/' } );
            var prodFamily = Keysight.SA.InstConfInterfaces.ProductNames.GetProductFamilyFromModelNumber(modelNumberParts[0], RegAndConfigHelper.OnProductNameValueAccessError);

            // The launch runs on a thread-pool task, so this method returns at once and any exit
            // happens later from that task.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    string curPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string firmwarePath = string.Empty;
                    // Looks up a string from HKLMAgt using "FirmwarePath" and the product family
                    // name; this executable's folder is also passed to the lookup.
                    RegHelper.TryGetKeyValue<string>(RegistryKeys.HKLMAgt, "FirmwarePath", prodFamily.ToString(), out firmwarePath, curPath, false);
                    string configureApplicationsPath = Path.GetFullPath(Path.Combine(firmwarePath, configureApplicationsName));
                    if (!File.Exists(configureApplicationsPath))
                    {
                        System.Windows.MessageBox.Show("Configure Applications Program doesn't exist.",
                            "Fail to launch ConfigureApplications.exe",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        // Returning here skips the exit step below, so the window stays open when
                        // the tool is missing.
                        return;
                    }
                    ProcessStartInfo startInfo = new ProcessStartInfo(configureApplicationsPath);
                    // The whole model number is passed, slashes included: "M1/M2" gives the
                    // argument "/t:M1/M2".
                    startInfo.Arguments = "/t:" + typeVM.ModelNumber;
                    // Disposing releases only this side's handle; the started tool keeps running.
                    using (Process proc = new Process())
                    {
                        proc.StartInfo = startInfo;
                        proc.Start();
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.ToString(),
                        "Fail to launch ConfigureApplications.exe",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }

                // A failed start falls through to this step too, so only the missing-file case
                // keeps the window open.
                if (exitAfterLaunch)
                {
                    FireExitNow();
                }
            });
        }

        private delegate void EmptyDelegate();
        private void FireExitNow()
        {
            if (_mainWindow != null)
            {
                // Close must run on the window's own thread, so it is queued on the window's
                // dispatcher rather than called from the task thread.
                _mainWindow.Dispatcher.BeginInvoke(new EmptyDelegate(_mainWindow.Close));
            }
        }

        private void InitialVMviaModel()
        {
            // The model set is ordered by model number, so the items are added, and listed, in
            // that order.
            foreach (InstrumentTypeModel typeModel in this._instrumentTypeList.InstrumentTypeList)
            {
                InstrumentTypeVM newTypeVM = new InstrumentTypeVM(typeModel);
                _instrumentTypeVMList.Add(newTypeVM);
            }
        }

        public void SetSelectedInstrumentType(object selectedItem)
        {
            // An argument that is not an item, including null when the selection is cleared,
            // leaves every flag as it is.
            InstrumentTypeVM typeVM = selectedItem as InstrumentTypeVM;
            if (typeVM != null)
            {
                // only one selected item allows
                foreach (InstrumentTypeVM item in this._instrumentTypeVMList)
                {
                    item.IsSelected = false;
                }

                // just in case the selected object is not the same
                foreach (var item in this._mainWindow._instrumentTypeList.SelectedItems)
                {
                    var itemVM = item as InstrumentTypeVM;
                    if (itemVM != null && typeVM == itemVM)
                    {
                        typeVM.IsSelected = true;
                        this._mainWindow._instrumentTypeList.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        public ReadOnlyObservableCollection<InstrumentTypeVM> InstrumentTypeList
        {
            get
            {
                // Each read returns a new read-only wrapper over the same collection, so the list
                // sees the same items and change notifications.
                return new ReadOnlyObservableCollection<InstrumentTypeVM>(this._instrumentTypeVMList);
            }
        }

        #region Localization
        /// <summary>
        /// These strings come from the shared resource catalog and supply the window title, the
        /// column and group headers, and the button text.
        /// </summary>
        public string ConfigureApplicationsString
        {
            get
            {
                return SoftpanelResources.ConfigureApplications1;
            }
        }

        public string InstrumentTypesString
        {
            get
            {
                return SoftpanelResources.InstrumentTypes;
            }
        }

        public string SelectedString
        {
            get
            {
                return SoftpanelResources.Selected;
            }
        }

        public string ModelNumberString
        {
            get
            {
                return SoftpanelResources.ModelNumber;
            }
        }

        public string ConfigureString
        {
            get
            {
                return SoftpanelResources.Configure;
            }
        }
        #endregion
    }
}
