/*
 * Builds the calendar view's whole visual tree in code: a three-tab header, then month, week and
 * day navigation strips, all stacked in MainStack and set as Content. InitializeComponent creates
 * the class's named labels, tabs, tab lines and stacks and nests them in grids and stacks. The
 * static helpers each build one repeated piece (a tab, an arrow button, a week cell or a day
 * label). Each helper sets that piece's grid row and column before returning it, so the caller
 * only adds it to a grid's Children. Arrow buttons are wired to the previous and next handlers for
 * month, week and day.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using PriteTro.Controls;
using PriteTro.CollectionStuff.Converters;
using Xamarin.Forms.Xaml;

namespace PriteTro.Controls
{
    public partial class CalendarEventPage : ContentView
    {
        /// <summary>
        /// Used for the first and third tab backgrounds and as the border colour of every week
        /// cell.
        /// </summary>
        private static readonly Color TabGray = Color.FromHex("#D0D0D0");
        private static readonly Color LightGray = Color.FromHex("#F0F0F0");

        /// <summary>
        /// The converters go into Resources under string keys so that bindings can find them by
        /// name. All three strips are added to MainStack, and this method sets none of their
        /// visibility.
        /// </summary>
        private void InitializeComponent()
        {
            Resources = new ResourceDictionary
            {
                { "MathField", new MathField() },
                { "DynamicField", new CollectionDynamicFieldGetter() },
                { "DynamicImageField", new CollectionDynamicImageGetter() },
                { "DynamicCheckIfHasNothing", new CollectionDynamicHasNothingChecker() },
                { "DynamicCheckIfHasSomething", new CollectionDynamicHasSomethingChecker() }
            };

            // Tabs
            lineMonth = CreateTabLine(LightGray, true);
            Tab1 = CreateTab(0, TabGray, "Месяц", "month.png", lineMonth);
            lineWeek = CreateTabLine(Color.FromHex("#E8E8E8"), false);
            Tab2 = CreateTab(1, Color.White, "Неделя", "week.png", lineWeek);
            lineDay = CreateTabLine(LightGray, true);
            Tab3 = CreateTab(2, TabGray, "День", "day.png", lineDay);

            var tabGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = { new RowDefinition { Height = 60 } },
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() }
            };
            tabGrid.Children.Add(Tab1);
            tabGrid.Children.Add(Tab2);
            tabGrid.Children.Add(Tab3);

            var tabsStack = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    new StackLayout
                    {
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Spacing = 0,
                                Children = { tabGrid }
                            }
                        }
                    }
                }
            };

            // Month view
            month2 = new Label
            {
                TextColor = Color.Red,
                FontSize = FontOf(NamedSize.Large),
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0),
                Padding = 0
            };

            month1 = new Label
            {
                FontSize = FontOf(NamedSize.Medium),
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.End,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                Margin = 0,
                Padding = 0
            };
            Grid.SetColumn(month1, 0);
            Grid.SetRow(month1, 0);

            month3 = new Label
            {
                FontSize = FontOf(NamedSize.Medium),
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.End,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
                Margin = 0,
                Padding = 0
            };
            Grid.SetColumn(month3, 2);
            Grid.SetRow(month3, 0);

            var monthTitleGrid = new Grid
            {
                Margin = 0,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            Grid.SetColumn(monthTitleGrid, 1);
            Grid.SetRow(monthTitleGrid, 0);
            monthTitleGrid.Children.Add(month1);
            monthTitleGrid.Children.Add(month3);

            var prevMonthButton = CreateArrowButton(Color.White, true, PrevMonth);
            prevMonthButton.VerticalOptions = LayoutOptions.Center;
            Grid.SetRow(prevMonthButton, 0);
            Grid.SetColumn(prevMonthButton, 0);

            var nextMonthButton = CreateArrowButton(Color.White, false, NextMonth);
            nextMonthButton.VerticalOptions = LayoutOptions.Center;
            Grid.SetRow(nextMonthButton, 0);
            Grid.SetColumn(nextMonthButton, 2);

            var monthGrid = new Grid
            {
                Margin = 0,
                Padding = 0,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.End,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 50 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = 50 }
                },
                RowDefinitions = { new RowDefinition { Height = 49 } }
            };
            monthGrid.Children.Add(prevMonthButton);
            monthGrid.Children.Add(monthTitleGrid);
            monthGrid.Children.Add(nextMonthButton);

            StackMonth = new StackLayout
            {
                Spacing = 0,
                HeightRequest = 83,
                Margin = new Thickness(0, 0, 0, 10),
                Children =
                {
                    new StackLayout
                    {
                        Margin = 0,
                        Padding = 0,
                        HeightRequest = 83,
                        Children = { month2, monthGrid }
                    }
                }
            };

            // Week view
            difDay = new Label
            {
                TextColor = Color.Red,
                FontSize = FontOf(NamedSize.Large),
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0),
                Padding = 0
            };

            var weekDaysGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = 20 },
                    new RowDefinition { Height = 20 }
                },
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } },
                ColumnSpacing = 0,
                RowSpacing = 0
            };

            var dayNames = new[] { "ПН", "ВТ", "СР", "ЧТ", "ПТ", "СБ", "ВС" };
            for (int column = 0; column < dayNames.Length; column++)
            {
                weekDaysGrid.Children.Add(CreateWeekCell(new Label { Text = dayNames[column] }, 0, column, LightGray));
            }

            WeekDay1 = new Label();
            WeekDay2 = new Label();
            WeekDay3 = new Label();
            WeekDay4 = new Label();
            WeekDay5 = new Label();
            WeekDay6 = new Label();
            WeekDay7 = new Label();
            var weekDays = new[] { WeekDay1, WeekDay2, WeekDay3, WeekDay4, WeekDay5, WeekDay6, WeekDay7 };
            for (int column = 0; column < weekDays.Length; column++)
            {
                weekDaysGrid.Children.Add(CreateWeekCell(weekDays[column], 1, column, Color.White));
            }

            var weekDaysStack = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                Children = { weekDaysGrid }
            };
            Grid.SetColumn(weekDaysStack, 1);

            var prevWeekButton = CreateArrowButton(Color.White, true, PrevWeek);
            Grid.SetColumn(prevWeekButton, 0);

            var nextWeekButton = CreateArrowButton(Color.White, false, NextWeek);
            Grid.SetColumn(nextWeekButton, 2);

            var weekGrid = new Grid
            {
                Margin = 0,
                Padding = 0,
                BackgroundColor = Color.Transparent,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 50 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = 50 }
                },
                RowDefinitions = { new RowDefinition { Height = 60 } }
            };
            weekGrid.Children.Add(prevWeekButton);
            weekGrid.Children.Add(weekDaysStack);
            weekGrid.Children.Add(nextWeekButton);

            StackWeek = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                Margin = new Thickness(0, 0, 0, 10),
                HeightRequest = 83,
                Children =
                {
                    new StackLayout
                    {
                        Spacing = 0,
                        Margin = 0,
                        Padding = 0,
                        HeightRequest = 83,
                        Children = { difDay, weekGrid }
                    }
                }
            };

            // Day view
            curMonthName = new Label
            {
                TextColor = Color.Red,
                FontSize = FontOf(NamedSize.Large),
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 7, 0, 5),
                Padding = 0
            };

            day1 = CreateDayLabel(0);
            day2 = CreateDayLabel(1);
            day3 = CreateDayLabel(2);
            day4 = CreateDayLabel(3);
            day4.FontSize = 30;
            day4.TextColor = Color.Red;
            day4.VerticalTextAlignment = TextAlignment.Start;
            day5 = CreateDayLabel(4);
            day5.Margin = new Thickness(8, 0);
            day6 = CreateDayLabel(5);
            day7 = CreateDayLabel(6);

            var daysGrid = new Grid
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = { new RowDefinition { Height = 40 } },
                Margin = new Thickness(30, 0),
                HeightRequest = 40
            };
            for (int column = 0; column < 7; column++)
            {
                daysGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
            AbsoluteLayout.SetLayoutBounds(daysGrid, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(daysGrid, AbsoluteLayoutFlags.SizeProportional);
            daysGrid.Children.Add(day1);
            daysGrid.Children.Add(day2);
            daysGrid.Children.Add(day3);
            daysGrid.Children.Add(day4);
            daysGrid.Children.Add(day5);
            daysGrid.Children.Add(day6);
            daysGrid.Children.Add(day7);

            var prevDayButton = CreateArrowButton(Color.Transparent, true, PrevDay);
            prevDayButton.HorizontalOptions = LayoutOptions.Start;

            var nextDayButton = CreateArrowButton(Color.Transparent, false, NextDay);
            nextDayButton.HorizontalOptions = LayoutOptions.End;
            AbsoluteLayout.SetLayoutBounds(nextDayButton, new Rectangle(1, 0, 50, 50));
            AbsoluteLayout.SetLayoutFlags(nextDayButton, AbsoluteLayoutFlags.PositionProportional);

            var daysLayout = new AbsoluteLayout
            {
                HeightRequest = 260,
                Margin = 0,
                BackgroundColor = Color.Transparent,
                Padding = 0
            };
            daysLayout.Children.Add(daysGrid);
            daysLayout.Children.Add(prevDayButton);
            daysLayout.Children.Add(nextDayButton);

            StackDay = new StackLayout
            {
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 10),
                HeightRequest = 83,
                Children =
                {
                    new StackLayout
                    {
                        Margin = 0,
                        Padding = 0,
                        Spacing = 0,
                        HeightRequest = 83,
                        BackgroundColor = Color.Transparent,
                        Children = { curMonthName, daysLayout }
                    }
                }
            };

            MainStack = new StackLayout
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Spacing = 0,
                Children = { tabsStack, StackMonth, StackWeek, StackDay }
            };

            Content = MainStack;
        }

        private static double FontOf(NamedSize size)
        {
            // Asks the platform for its font size for the named size on a Label, so text scales
            // per device.
            return Device.GetNamedSize(size, typeof(Label));
        }

        private static BoxView CreateTabLine(Color color, bool visible)
        {
            return new BoxView
            {
                HeightRequest = 2,
                Color = color,
                Margin = new Thickness(0, 8, 0, 0),
                IsVisible = visible
            };
        }

        private static Frame CreateTab(int column, Color background, string title, string icon, BoxView line)
        {
            var tab = new Frame
            {
                BackgroundColor = background,
                Margin = 0,
                Padding = 0,
                CornerRadius = 0,
                BorderColor = Color.Transparent,
                HasShadow = false,
                Content = new StackLayout
                {
                    Spacing = 0,
                    Margin = 2,
                    Children =
                    {
                        new Label
                        {
                            Text = title,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            Margin = 0,
                            Padding = 0,
                            FontSize = FontOf(NamedSize.Micro),
                            TextColor = Color.Black
                        },
                        new Image
                        {
                            Source = icon,
                            Aspect = Aspect.AspectFit,
                            HeightRequest = 30,
                            WidthRequest = 20,
                            Margin = new Thickness(0, 2)
                        },
                        line
                    }
                }
            };
            // Grid.SetColumn and Grid.SetRow are attached properties, so they only take effect
            // once tabGrid adds the frame to its Children.
            Grid.SetColumn(tab, column);
            Grid.SetRow(tab, 0);
            return tab;
        }

        private static ImageButton CreateArrowButton(Color background, bool back, EventHandler clicked)
        {
            var button = new ImageButton
            {
                Source = "arrow_right_1",
                BackgroundColor = background,
                HeightRequest = 50,
                WidthRequest = 50
            };
            if (back)
            {
                // There is only the right-arrow image, and turning it 180 degrees gives the back
                // arrow.
                button.Rotation = 180;
            }
            // The handler is attached once, here, when the button is created.
            button.Clicked += clicked;
            return button;
        }

        private static Frame CreateWeekCell(Label label, int row, int column, Color background)
        {
            // Changes the label passed in, so the WeekDay labels get the same styling as the
            // day-name labels.
            label.TextColor = Color.Black;
            label.FontSize = FontOf(NamedSize.Small);
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalTextAlignment = TextAlignment.Center;

            var cell = new Frame
            {
                Margin = 0,
                Padding = 0,
                BackgroundColor = background,
                CornerRadius = 0,
                BorderColor = TabGray,
                HasShadow = false,
                Content = label
            };

            // In both rows, only the cell in column 0 gets a width request of 15, applied to both
            // its label and its frame.
            if (column == 0)
            {
                label.WidthRequest = 15;
                cell.WidthRequest = 15;
            }

            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            return cell;
        }

        private static Label CreateDayLabel(int column)
        {
            var label = new Label
            {
                FontSize = FontOf(NamedSize.Medium),
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
                Margin = 0,
                Padding = 0
            };
            // The row is always 0 because daysGrid defines a single 40-high row.
            Grid.SetColumn(label, column);
            Grid.SetRow(label, 0);
            return label;
        }
    }
}
