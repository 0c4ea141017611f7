/*
 * Shows a help window with two images loaded from the Images folder beside the application, each
 * one only if its file exists. A missing file leaves that image empty, and an error while loading
 * shows a warning box while the window stays open.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace EltaTo
{
    public partial class TelegramHelpWindow : Window
    {
        public TelegramHelpWindow()
        {
            InitializeComponent();
            LoadImages();
        }

        private void LoadImages()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string img1Path = Path.Combine(baseDir, "Images", "TelegramHelp1.png");
                string img2Path = Path.Combine(baseDir, "Images", "TelegramHelp2.png");

                if (File.Exists(img1Path))
                {
                    // The absolute path from BaseDirectory keeps the image load independent of the
                    // current working directory.
                    ImgHelp1.Source = new BitmapImage(new Uri(img1Path, UriKind.Absolute));
                }
                if (File.Exists(img2Path))
                {
                    ImgHelp2.Source = new BitmapImage(new Uri(img2Path, UriKind.Absolute));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load help images: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
