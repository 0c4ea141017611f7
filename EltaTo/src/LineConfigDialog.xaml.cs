/*
 * Shows line mappings from the DatabaseManager in a grid, lets the user resync them with the
 * Elvalor status, and saves the edited rows back. All rows sit in one ObservableCollection that is
 * filled when the window loads and refilled after each sync, and the grid shows that collection.
 * Any database error appears in a message box and leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace EltaTo
{
    public partial class LineConfigDialog : Window
    {
        private DatabaseManager _dbManager;
        public ObservableCollection<LineMapping> LineMappings { get; set; } = new ObservableCollection<LineMapping>();

        public LineConfigDialog(DatabaseManager dbManager)
        {
            InitializeComponent();
            _dbManager = dbManager;
            // Setting the window as its own DataContext lets bindings reach LineMappings.
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadMappings();
        }

        private void LoadMappings()
        {
            try
            {
                var mappings = _dbManager.GetLineMappings();
                // Clearing the collection first means a reload after a sync replaces rows instead
                // of duplicating them.
                LineMappings.Clear();
                foreach (var m in mappings)
                {
                    LineMappings.Add(m);
                }
                LineMappingsGrid.ItemsSource = LineMappings;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading line mappings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _dbManager.SyncPrintMasterWithElvalorStatus();
                // LoadMappings catches its own errors, so a failed reload still ends with the
                // success message.
                LoadMappings();
                MessageBox.Show("Lines synchronized successfully with Elvalor database.", "Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error syncing line mappings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The database gets a new list holding the same mapping objects, which may include
                // grid edits.
                _dbManager.SaveLineMappings(new List<LineMapping>(LineMappings));
                MessageBox.Show("Line configurations saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // The window closes only after a save that did not throw, so failed edits stay on
                // screen.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving line mappings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
