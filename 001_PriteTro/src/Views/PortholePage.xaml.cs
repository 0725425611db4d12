/*
 * Shows a web page for an Item inside an embedded web view, with a busy indicator while pages load
 * and an error message when loading fails or times out. SetItem turns the item's RURL into a Uri
 * and, for relative addresses, resolves it against a stored base URL and attaches authorization
 * headers for that host. The page turns off the main page's gesture while shown and turns it back
 * on when it leaves. In debug mode a bottom panel lets a typed URL be loaded directly.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.Data;
using PriteTro.Models;
using PriteTro.Extensions;
using PriteTro.Services;
using PriteTro.Controls;
using PriteTro.Resources;
using PriteTro.Data.Models;
using static PriteTro.Data.Storage;
using static PriteTro.Resources.Language;
using PriteTro.Controls.Agenda;
using static PriteTro.Controls.Agenda.AgendaMonthDayControl;

namespace PriteTro.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class PortholePage : ContentPage
  {
    #region Property, PropertyChanged, Constructor
    public Item PortholeItem;
    private bool init = false;

    public PortholePage(Item item, bool light = false)
    {
      // Передача значений на страницу
      PortholeItem = item;
      App.MainPageInstance.IsGestureEnabled = false;
      // Инициализация начальных позиций
      MainPage.ContentPageInstructions(this, light);
      // Инициализация страницы из нативного кода
      InitializeComponent();
      // Заготовки под API 25
      PlatformSpecific.SetSafeArea(this);
      // Стилизация элементов управления на  странице
      MainPage.TuckCss(Resources, Pages.Porthole, false, this, null);
      // Задание контекста привязки из полученных параметров
      BindingContext = PortholeItem;
      // Проверка Connectivity 
      Connector.ConnectivityCheck();

      // Отладка
      if (RuntimeInfo.DebugMode)
      {
        // Панелька
        var stackLayout = new StackLayout
        {
          BackgroundColor = Color.Coral,
          HeightRequest = 100
        };

        // Pinned to the bottom edge at full width, with its height taken from its own content.
        AbsoluteLayout.SetLayoutBounds(stackLayout, new Rectangle(0, 1, 1, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutFlags(stackLayout, AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.YProportional);

        // Контролы
        var entry = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand };
        var bt = new Button { Text = "SetUrl" };
        bt.Clicked += SetUrl_Clicked;

        stackLayout.Children.Add(entry);
        stackLayout.Children.Add(bt);
        PortholeMainLayout.Children.Add(stackLayout);
      }
    }
    #endregion

    #region Инициализация
    /// <summary>
    /// The gesture is turned off again on each appearance because OnDisappearing turns it back on.
    /// </summary>
    protected override void OnAppearing()
    {
      App.MainPageInstance.IsGestureEnabled = false;
      // Выполнение при первом открытии страницы
      if (!init)
      {
        // The flag makes the first load and the refresh button happen once, so returning to the
        // page neither reloads it nor adds a second button.
        init = true;
        SetItem();
        // Тулбар
        ToolbarItems.Add(new ToolbarItem(null, "refresh.png", SetItem) { Order = ToolbarItemOrder.Primary, Priority = 0 }); //Reload
      }
      base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
      App.MainPageInstance.IsGestureEnabled = true;
      base.OnDisappearing();
    }
    #endregion

    #region Set
    /// <summary>
    /// Replaces the shown item and reloads the view with it.
    /// </summary>
    public void SetItem(Item item)
    {
      PortholeItem = item;
      SetItem();
    }
    /// <summary>
    /// Does nothing when there is no item.
    /// </summary>
    public void SetItem()
    {
      if (PortholeItem != null)
      {
        Uri uri;
        if (Uri.IsWellFormedUriString(PortholeItem.RURL, UriKind.Absolute))
          Uri.TryCreate(PortholeItem.RURL, UriKind.Absolute, out uri);
        else
          if (Uri.TryCreate(new Uri(Setting(SettingType.wturl)), PortholeItem.RURL, out uri))
        {
          var headers = new Dictionary<string, string>()
          {
            { "Authorization", $"{Connector.AuthScheme} {Connector.CachedAuthString}" },
            { "x-mirirel-app", "PriteTro" }
          };
          portholeView.AddHeaders = headers;
          portholeView.HeadersDomain = uri.Scheme + "://" + uri.Authority;
        }
        // uri is null when the relative resolution failed, and the view then shows the encoded bad
        // address as text.
        if (uri != null)
          portholeView.Source = uri;
        else
          portholeView.Source = new HtmlWebViewSource { Html = "BAD URL " + System.Net.WebUtility.HtmlEncode(PortholeItem.RURL) };
      }
    }

    private void SetUrl_Clicked(object sender, EventArgs e)
    {
      var view = sender as View;
      var u = new UrlWebViewSource();
      // The address comes from the Entry that shares a StackLayout with the clicked button in the
      // debug panel.
      var entry = (view?.Parent as StackLayout)?.Children.FirstOrDefault(el => el is Entry) as Entry;
      u.Url = entry?.Text;
      var headers = new Dictionary<string, string>()
      {
        { "Authorization", $"{Connector.AuthScheme} {Connector.CachedAuthString}" },
        { "x-mirirel-app", "PriteTro" }
      };
      // Headers are set on every debug load, but HeadersDomain is left as the last SetItem set it.
      portholeView.AddHeaders = headers;

      if (Uri.IsWellFormedUriString(u.Url, UriKind.Absolute))
        portholeView.Source = u;
      else
        portholeView.Source = new HtmlWebViewSource { Html = $"<html><body>BAD URL {System.Net.WebUtility.HtmlEncode(u.Url)}</body></html>" };
    }
    #endregion

    #region WebView Events
    /// <summary>
    /// Hides the indicator on every result, and only Failure and Timeout show an error.
    /// </summary>
    private void portholeView_Navigated(object sender, WebNavigatedEventArgs e)
    {
      portholeIndicator.IsVisible = false;
      string msg = null;
      switch (e.Result)
      {
        case WebNavigationResult.Success:
          break;

        case WebNavigationResult.Cancel:
          break;

        case WebNavigationResult.Failure:
          msg = Main_LoadData_Error;
          break;

        case WebNavigationResult.Timeout:
          msg = Main_LoadData_Timeout;
          break;
      }

      if (msg != null) Tools.DisplayError(msg);
    }

    private void portholeView_Navigating(object sender, WebNavigatingEventArgs e)
    {
      if (RuntimeInfo.DebugMode)
        Logger.Get?.WriteLine($"Porthole navigating: {e.Url}");
      // Shown on each navigation, including links followed inside the page, until Navigated fires.
      portholeIndicator.IsVisible = true;
    }
    #endregion
  }
}
