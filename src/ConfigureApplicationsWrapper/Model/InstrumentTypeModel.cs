/*
 * Represents one product family by a model number string built from that family's process configs,
 * and orders families by that string.
 */
using Keysight.SA.InstConfInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfigureApplicationsWrapper.Model
{
    public class InstrumentTypeModel : IComparable<InstrumentTypeModel>, IDisposable
    {
        private IxSAFamilyConfiguration _familyConfig;
        private string _modelNumber;

        /// <summary>
        /// This set is sorted and holds no duplicates, so the joined text does not depend on the
        /// order of the configs.
        /// </summary>
        SortedSet<string> modelNumbers = new SortedSet<string>();

        public InstrumentTypeModel(IxSAFamilyConfiguration familyConfig)
        {
            this._familyConfig = familyConfig;
            foreach (Xsa.InstConfiguration.IProcessConfigMaintenance processConfig in xSAConfiguration.MaintenanceInstance.Configs.Values)
            {
                if (processConfig.ProductFamily == this._familyConfig.ProductFamily)
                {
                    modelNumbers.Add(processConfig.HostIdModel);
                }
            }
            // For HostIdModel values "B", "A" and "B" the result is "A/B". When no process config
            // matches, it falls back to the family's own model number.
            _modelNumber = string.Join("/", modelNumbers);
            if (string.IsNullOrEmpty(_modelNumber))
            {
                _modelNumber = this._familyConfig.ModelNumber;
            }
        }

        public string ModelNumber
        {
            get { return this._modelNumber; }
        }

        public int CompareTo(InstrumentTypeModel other)
        {
            // Uses the culture-sensitive string comparison. Equal model numbers compare as 0,
            // which a SortedSet treats as the same item.
            return this.ModelNumber.CompareTo(other.ModelNumber);
        }

        public string DebugName
        {
            get { return this.ModelNumber.ToString(); }
        }

        public override string ToString()
        {
            return this.ModelNumber.ToString();
        }

        public void Dispose()
        {

        }

    }
}
