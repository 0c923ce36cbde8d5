using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;

namespace RecoVibTinyWizard
{
    /// <summary>
    /// Interaction logic for AddSensors.xaml
    /// </summary>
    public partial class AddSensors : Window
    {
        public DataTable table = new DataTable();

        public string mySerial;

        private string errorSerial = "Please Enter a valid serial number !";

        public AddSensors()
        {

            InitializeComponent();
            textSerial.Focus();
            // Hooked on the window, so Enter validates from any focused control.
            this.KeyDown += new KeyEventHandler(HandleEnter);

            //Set the chursor position 
            textSerial.SelectionStart = textSerial.Text.Length;

        }


        // Close the window
        private void Add_close_click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();

        }

        private void HandleEnter(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SerialCompute();
            }
        }

        //Validate the serial number and initialize the DataTable 
        private void SerialCompute()
        {

            //Check the serial number length
            if (textSerial.Text.Length < 8)
            {
                MessageBox.Show(errorSerial);
                return;
            }

            decimal val;

            // NumberStyles.None accepts digits only, so no sign, space or separator reaches the
            // substrings below, and decimal holds far more digits than int, so long serials still parse.
            if (decimal.TryParse(textSerial.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out val))
            {
                // The length check above guarantees at least eight characters, so both two-digit
                // substrings are in range.
                var sernumPre2 = Convert.ToInt32(textSerial.Text.Substring(0, 2));//Convert Serial number to int 2 first numbers
                var sernumPre4 = Convert.ToInt32(textSerial.Text.Substring(2, 2));//Convert Serial number to int 2 new numbers

                if (sernumPre2 == 90)
                {       //Create table for the sensors
                    // The dialog closes right after, so the table gets exactly one column and one
                    // row.
                    table.Columns.Add("Serial Number", typeof(string));
                    mySerial = textSerial.Text;
                    table.Rows.Add(new object[] { textSerial.Text });

                    this.DialogResult = true;
                    this.Close();

                    return;
                }

                // The 90 prefix has already returned, so this accepts only prefixes 15 to 30 with
                // next pair at least 30. For example, "15301234" is accepted and "12345678" is
                // rejected.
                if (sernumPre2 < 15 || sernumPre2 > 30 || sernumPre4 < 30)
                {
                    MessageBox.Show(errorSerial);
                    return;
                }
                else
                {
                    //Create table for the sensors
                    table.Columns.Add("Serial Number", typeof(string));
                    mySerial = textSerial.Text;
                    table.Rows.Add(new object[] { textSerial.Text });
                }

                //Close the window and goto the next window
                this.DialogResult = true;
                this.Close();
            }

            else
            {
                MessageBox.Show(errorSerial);
            }
        }


        private void Button_Click_add(object sender, RoutedEventArgs e)
        {
            SerialCompute();
        }

    }
}
