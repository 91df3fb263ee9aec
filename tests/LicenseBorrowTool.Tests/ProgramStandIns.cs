// Stand-ins for the two WPF-side types that LicenseRepository names, so that the tests can run it.
using System;
using System.Collections.Generic;
using Tekla.Technology.Licenses.Model;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    public static class App
    {
        public static List<string> ProductFiles { get; set; }
    }
}

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    public class LicenseViewModel
    {
        public License License { get; set; }
        public DateTime BorrowUntil { get; set; }
    }
}
