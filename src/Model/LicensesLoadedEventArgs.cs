/*
 * Carries the licences of one load to the handlers; the list is stored as given, not copied.
 */
using System;
using System.Collections.Generic;

namespace Tekla.Technology.Licenses.Model
{
    public class LicensesLoadedEventArgs : EventArgs
    {
        public List<License> NewLicenses { get; private set; }

        public LicensesLoadedEventArgs(List<License> newLicenses)
        {
            NewLicenses = newLicenses;
        }
    }
}
