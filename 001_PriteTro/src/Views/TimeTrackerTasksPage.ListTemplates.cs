/*
 * Builds the two lists' templates in code after the XAML loads. Each list gets a group header
 * template and an item template, and each template makes a view cell holding one label, bound to a
 * row property and given a style class. Only item cells forward taps, each to its own list's
 * handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using PriteTro.Controls;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;
using PriteTro.Data;
using PriteTro.MirirelAPI;
using PriteTro.Points.Util;
using PriteTro.TimeTracker.Views;
using PriteTro.TimeTracker.Entities;
using PriteTro.TimeTracker.ViewModels;
using PriteTro.Util;

namespace PriteTro.Views
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [DesignTimeVisible(true)]
    public partial class TimeTrackerTasksPage : PumpedCarouselPage
    {
        public TimeTrackerTasksPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which sets up ProjectsList and TaskList; before that
            // call both fields would still be null.
            ApplyListTemplates();
        }

        private void ApplyListTemplates()
        {
            ProjectsList.GroupHeaderTemplate = new DataTemplate(() => CreateLabelCell("Key", "SecondaryText", null));
            ProjectsList.ItemTemplate = new DataTemplate(() => CreateLabelCell("Name", "Text", ProjectEntry_Tapped));
            TaskList.GroupHeaderTemplate = new DataTemplate(() => CreateLabelCell("Key", "SecondaryText", null));
            TaskList.ItemTemplate = new DataTemplate(() => CreateLabelCell("Name", "Text", TaskEntry_Tapped));
        }

        /// <summary>
        /// Each DataTemplate calls this for every cell it creates, so no two cells share a label or
        /// a tap subscription. A null handler, as the group headers pass, leaves the cell without
        /// one.
        /// </summary>
        private static ViewCell CreateLabelCell(string bindingPath, string styleClass, EventHandler tapped)
        {
            var label = new Label
            {
                StyleClass = new List<string> { styleClass }
            };
            // The path resolves against the cell's binding context, for example "Key" on a group
            // and "Name" on an item.
            label.SetBinding(Label.TextProperty, bindingPath);

            var cell = new ViewCell { View = label };
            if (tapped != null)
                cell.Tapped += tapped;
            return cell;
        }

        public enum TTDetailMode { Normal, New, Edit };
    }
}
