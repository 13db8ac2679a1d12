using Agilent.SA.Application.ResourceCatalog;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using ConfigureApplicationsWrapper.Model;
using ConfigureApplicationsWrapper.ViewModel;
using Keysight.SA.InstConfInterfaces;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Xsa.InstConfiguration;


namespace ConfigureApplicationsWrapper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
