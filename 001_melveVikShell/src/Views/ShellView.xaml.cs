/*
 * Main window that hosts navigation. After InitializeComponent creates MainContentControl, the
 * constructor attaches the injected region manager to it, so regions declared there register with
 * the app's manager and navigated views appear inside it.
 */
using System.Windows;
using melveVik.SharedModule.Models;
using melveVik.SharedModule.ObservableCollections;
using MahApps.Metro.Controls;
using Microsoft.Extensions.Configuration;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;

namespace melveVik.Shell.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : MetroWindow
    {
        public ShellView(IRegionManager regionManager)
        {
            InitializeComponent();

            RegionManager.SetRegionManager(MainContentControl, regionManager);
        }
    }
}
