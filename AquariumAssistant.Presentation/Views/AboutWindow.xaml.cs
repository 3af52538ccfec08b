/*
 * Shows the running assembly's version in the window's text and closes the window when its button
 * is clicked.
 */
using System.Reflection;
using System.Windows;

namespace AquariumAssistant.Presentation.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // A null version interpolates as empty, leaving just "Версия ".
        VersionText.Text = $"Версия {Assembly.GetExecutingAssembly().GetName().Version}";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
