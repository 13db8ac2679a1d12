/*
 * Refuses to start while another instance holds the mutex, loads the instrument configuration
 * singleton, then branches on the number of family configs. With none it shows an error and
 * closes. With one it launches the configuration tool straight away and closes once the launch
 * finishes. With more than one it builds the window and binds it to the view model so the user can
 * choose. The view model keeps this window and reads its list control directly.
 */
using Agilent.SA.Application.ResourceCatalog;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using ConfigureApplicationsWrapper.Model;
using ConfigureApplicationsWrapper.ViewModel;
using Keysight.SA.InstConfInterfaces;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Xsa.InstConfiguration;

namespace ConfigureApplicationsWrapper
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool _initializationComplete = false;
        private ConfigAppsWrapperViewModel _viewModel;
        private string _mutexProcConfigName = "";

        public MainWindow()
        {
            // The arguments are fixed, so every start of this program asks for the same name.
            _mutexProcConfigName = SingleApplication.CreateMutexName("ConfigureApplicationsWrapper.exe", string.Empty);
            if (SingleApplication.IsAlreadyRunning(_mutexProcConfigName, false, true))
            {
                string procCfgDisp = SingleApplication.GetProcConfigDisplayName("ConfigureApplicationsWrapper.exe", "");
                string errMsg = string.Format(SoftpanelResources.AlreadyRunningNoAutoCloseMsgFormat, procCfgDisp);
                // Either another instance of the dialog or the dialog was never unregistered
                MessageLogger.Instance.Publish("ConfigureApplicationsWrapper::MainWindow, " + errMsg, EventLogEntryType.Error);
                // Throwing from the constructor stops the window from being created, so a second
                // instance never reaches the configuration load below.
                throw new Exception(errMsg);
            }
            // This call, with its second argument true, runs only after the check has passed, and
            // its result is ignored.
            SingleApplication.IsAlreadyRunning(_mutexProcConfigName, true, true);

            xSAConfiguration.CreateInstance("N/A");
            // The view model reads the family configs while it is being built, so it must come
            // after CreateInstance.
            _viewModel = new ConfigAppsWrapperViewModel(this);
            if (xSAConfiguration.MaintenanceInstance.FamilyConfigs.Count == 0)
            {
                System.Windows.MessageBox.Show("No instrument type is found!", 
                    "Fail to parse config",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                this.Close();
            }
            else if (xSAConfiguration.MaintenanceInstance.FamilyConfigs.Count == 1)
            {
                // only 1 instrument type
                InstrumentTypeVM typeVM = new InstrumentTypeVM(new InstrumentTypeModel(xSAConfiguration.Instance.CurrentFamilyConfig));
                // InitializeComponent is skipped on this path, so the window has no content. When
                // the launch task finishes it queues Close on the dispatcher, except when the tool
                // file is not found.
                _viewModel.InvokeConfigureApplications(typeVM, exitAfterLaunch: true);
            }
            else
            {
                // more than one instrument type
                PropertyChangedBase.ViewDispatcher = this;
                this.InitializeComponent();
                this.DataContext = this._viewModel;
            }

            _initializationComplete = true;
        }

        private void InstrumentTypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Drops selection events raised before the constructor has finished.
            if (!_initializationComplete)
                return;
            this._viewModel.SetSelectedInstrumentType(_instrumentTypeList.SelectedItem);
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
