/*
 * Modal WPF window that tells the user how many days a sensor has been used since calibration and
 * lets them choose when to be reminded again. The chosen time is read from Reminder after the
 * dialog closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RecoVibTiny
{
    /// <summary>
    /// Logique d'interaction pour calibremind.xaml
    /// </summary>
    public partial class CalibRemind : Window
    {
        /// <summary>
        /// Starts one day in the past and keeps that value unless the close button is clicked, so
        /// closing the window any other way leaves it there.
        /// </summary>
        public DateTime Reminder { get; private set; }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        public CalibRemind()
        {
            InitializeComponent();
            // transform icon into Bitmap; the source keeps its own copy, so the GDI bitmap and the
            // Bitmap are released right after
            using (var bitmap = System.Drawing.SystemIcons.Warning.ToBitmap())
            {
                IntPtr hBitmap = bitmap.GetHbitmap();
                imageWarning.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // GetHbitmap returns a GDI handle that the garbage collector does not free, so it
                // is deleted here by hand.
                DeleteObject(hBitmap);
            }

            Reminder = DateTime.Now.AddDays(-1);
        }

        public void setMessageDay(int periodInUse)
        {
            calibMessage.Content = "Your sensor has been used for " + periodInUse + " days since its last calibration.\n"
                + "Please contact your distributor if you want to renew it";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Index 1 gives one day, 2 one week, 3 one month and 4 one year from now. Index 0, or
            // no selection (-1), falls to default and gives yesterday.
            switch (comboReminder.SelectedIndex)
            {
                case 1:
                    Reminder = DateTime.Now.AddDays(1);
                    break;
                case 2:
                    Reminder = DateTime.Now.AddDays(7);
                    break;
                case 3:
                    Reminder = DateTime.Now.AddMonths(1);
                    break;
                case 4:
                    Reminder = DateTime.Now.AddYears(1);
                    break;
                default:
                    Reminder = DateTime.Now.AddDays(-1);
                    break;
            }

            DialogResult = true;
            this.Close();
        }
    }
}
