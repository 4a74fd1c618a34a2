/*
 * Modal window that loads its view model once shown and reports through OpenSite whether it was
 * closed by choosing to open the site.
 */
using System;
using System.Windows;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views
{
    public partial class TicketsWindow : ModalWindow
    {
        public TicketsWindow(TicketsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += async (_, _) => await viewModel.LoadAsync();
        }

        public bool OpenSite { get; private set; }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Finish(false);

        private void OnOpenSiteClick(object sender, RoutedEventArgs e)
        {
            OpenSite = true;
            Finish(true);
        }
    }
}
