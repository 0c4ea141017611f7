/*
 * A dialog for editing the energy meter's Modbus register addresses and word order. On opening, it
 * fills its text boxes and combo box from the database's global configuration, using built-in
 * defaults for missing keys. On save, it parses all seven registers and stores them with the
 * chosen endian format as the custom configuration.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EltaTo
{
    public partial class MeterConfigDialog : Window
    {
        /// <summary>
        /// This is supplied by the caller and used both to load the current values and to save new
        /// ones.
        /// </summary>
        private readonly DatabaseManager _db;

        public MeterConfigDialog(DatabaseManager db)
        {
            InitializeComponent();
            _db = db;
            // The load must follow InitializeComponent, because it writes into the controls
            // created there.
            LoadConfig();
        }

        private void LoadConfig()
        {
            var config = _db.GetGlobalConfig();
            // Each missing key falls back to a default register text. Stored values are shown as
            // they are, even if they are not numeric.
            RegVlnTxt.Text = config.ContainsKey("Reg_V_LN") ? config["Reg_V_LN"] : "30006";
            RegVllTxt.Text = config.ContainsKey("Reg_V_LL") ? config["Reg_V_LL"] : "30014";
            RegIavgTxt.Text = config.ContainsKey("Reg_I_Avg") ? config["Reg_I_Avg"] : "30022";
            RegKwTxt.Text = config.ContainsKey("Reg_KW") ? config["Reg_KW"] : "30042";
            RegKvaTxt.Text = config.ContainsKey("Reg_KVA") ? config["Reg_KVA"] : "30044";
            RegKwhTxt.Text = config.ContainsKey("Reg_KWH") ? config["Reg_KWH"] : "30060";
            RegKvahTxt.Text = config.ContainsKey("Reg_KVAH") ? config["Reg_KVAH"] : "30064";

            string endian = config.ContainsKey("EndianFormat") ? config["EndianFormat"] : "WordSwap";
            // Selects the item whose content text equals the stored format. If none matches, the
            // combo keeps its previous selection.
            foreach (ComboBoxItem item in EndianCombo.Items)
            {
                if (item.Content.ToString() == endian)
                {
                    EndianCombo.SelectedItem = item;
                    break;
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any register that is not an integer throws here. The catch below then shows the
                // error, nothing is saved, and the dialog stays open.
                int vln = int.Parse(RegVlnTxt.Text);
                int vll = int.Parse(RegVllTxt.Text);
                int iavg = int.Parse(RegIavgTxt.Text);
                int kw = int.Parse(RegKwTxt.Text);
                int kva = int.Parse(RegKvaTxt.Text);
                int kwh = int.Parse(RegKwhTxt.Text);
                int kvah = int.Parse(RegKvahTxt.Text);

                string endian = "WordSwap";
                if (EndianCombo.SelectedItem is ComboBoxItem selectedEndian)
                {
                    // Null content falls back to WordSwap.
                    endian = selectedEndian.Content.ToString() ?? "WordSwap";
                }

                // The configuration is always stored under the name "Custom Configuration".
                _db.UpdateEnergyMeterConfig("Custom Configuration", vln, vll, iavg, kw, kva, kwh, kvah, endian);
                MessageBox.Show("Custom Modbus configuration saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Please enter valid integer values for registers.\n\nError: " + ex.Message, "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
