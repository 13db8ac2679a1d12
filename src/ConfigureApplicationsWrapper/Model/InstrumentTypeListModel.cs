/*
 * Builds one instrument-type model for each family config of the loaded configuration and keeps
 * them in a set ordered by model number.
 */
using Xsa.InstConfiguration;
using System.Collections.Generic;

namespace ConfigureApplicationsWrapper.Model
{
    public class InstrumentTypeListModel
    {
        private SortedSet<InstrumentTypeModel> _instrumentTypeList = new SortedSet<InstrumentTypeModel>();

        public InstrumentTypeListModel()
        {
            foreach (Xsa.InstConfiguration.IFamilyConfigMaintenance config in xSAConfiguration.MaintenanceInstance.FamilyConfigs.Values)
            {
                // The set drops any model whose model number equals one already added.
                this._instrumentTypeList.Add(new InstrumentTypeModel(config));
            }
        }

        public SortedSet<InstrumentTypeModel> InstrumentTypeList
        {
            get { return this._instrumentTypeList; }
        }
    }
}
