// Stand-in for the WPF BlazorWebView control, whose package is not served here. It holds only
// what MainWindow.xaml(.cs) uses, so the window compiles; WPF does not run on this machine.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    public class BlazorWebView : Control
    {
        public static readonly DependencyProperty ServicesProperty = DependencyProperty.Register(
            nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

        public IServiceProvider? Services
        {
            get => (IServiceProvider?)GetValue(ServicesProperty);
            set => SetValue(ServicesProperty, value);
        }

        public string? HostPage { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = new();

        public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }

    public class BlazorWebViewInitializingEventArgs : EventArgs
    {
        public string? UserDataFolder { get; set; }
    }

    public class BlazorWebViewInitializedEventArgs(WebView2 webView) : EventArgs
    {
        public WebView2 WebView { get; } = webView;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>
        /// In this stub the method registers nothing and returns the collection as given, unlike
        /// the real extension, which adds the services a WPF BlazorWebView needs.
        /// </summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
    }
}
