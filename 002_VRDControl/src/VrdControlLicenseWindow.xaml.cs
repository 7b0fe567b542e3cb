/*
 * Shows a window with a license's expiry date and a fixed agreement text. The window's constructor
 * builds a LicenseViewModel from the given license and makes it the data context, so the window's
 * bindings read the formatted date and the static text from that model.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using VrdWpfControlsLibrary;

namespace VRD_Control
{
    public partial class VrdControlLicenseWindow : Window
    {
        public VrdControlLicenseWindow(VrdWpfControlsLibrary.License license)
        {
            InitializeComponent();
            DataContext = new LicenseViewModel(license);
        }
    }

    /// <summary>
    /// Turns a license into the display strings the window binds to.
    /// </summary>
    class LicenseViewModel : INPC
    {
        public LicenseViewModel(VrdWpfControlsLibrary.License license)
        {
            // Day and month are padded to two digits and the year is written as is, joined by
            // dots; for example, day 5 and month 3 give "05.03." followed by the year. The string
            // is built once here, so later changes to the license object do not reach it.
            LicenseExpireDate = license.Day.ToString("00") + "." + license.Month.ToString("00") + "." + license.Year.ToString();
        }
        public string LicenseExpireDate
        {
            get;
            set;
        }

        /// <summary>
        /// Static, so every instance returns the same text. The getter rebuilds it on each read as
        /// nine lines, each made of the same heading repeated five times and ended by a carriage
        /// return and line feed.
        /// </summary>
        public static string LicenseText
        {
            get {
                return
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "Лицензионное соглашение:" +
                    "\r\n";
            }
            // The setter has no body, so any assigned value, for example one from a two-way
            // binding, is discarded and the getter keeps returning the fixed text.
            set
            {

            }
        }
    }
}
