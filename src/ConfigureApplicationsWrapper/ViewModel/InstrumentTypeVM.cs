/*
 * Wraps one instrument-type model for the list and adds a selected flag whose change notifications
 * keep the bound radio button in step. The model number, the text and disposal are passed through
 * to the model.
 */
using ConfigureApplicationsWrapper.Model;
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;

namespace ConfigureApplicationsWrapper.ViewModel
{
    class InstrumentTypeVM : PropertyChangedBase, IDisposable
    {
        private InstrumentTypeModel _instrumentTypeModel;
        private bool _isSelected;

        public InstrumentTypeVM(InstrumentTypeModel instrumentTypeModel)
        {
            this._instrumentTypeModel = instrumentTypeModel;
        }

        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                this._isSelected = value;
                // Notifies on every set, even when the value does not change.
                NotifyPropertyChanged(() => IsSelected, this._isSelected, TraceLevel.Verbose);
            }
        }

        public string ModelNumber
        {
            get { return this._instrumentTypeModel.ModelNumber; }
        }

        public string DebugName
        {
            // Wraps the model's text in brackets, for example "[M1/M2]".
            get { return string.Format("[{0}]", this.ToString()); }
        }

        public override string ToString()
        {
            return this._instrumentTypeModel.ToString();
        }

        public void Dispose()
        {
            this._instrumentTypeModel.Dispose();
        }
    }
}
