/*
 * Shows a photo-editing overlay inside an element named "SecondContentView" that is found under a
 * given start element. Init opens the overlay and builds a menu to pick a photo from the gallery,
 * take one with the camera, delete it or cancel. A chosen photo goes to a crop view with image and
 * cropper canvases, a rotate button and a save button. Saving writes the cropped bitmap to a PNG
 * file in app data and submits it to the action named in the constructor's JSON. Deleting submits
 * an empty payload to a second action. All screens share RootFrame and RootGrid, so each step
 * first clears RootGrid and then adds its own content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PriteTro.CollectionStuff.Data;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using PriteTro.Services;
using PriteTro.ViewModels;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace PriteTro.Controls
{
    /// <summary>
    /// Holds the overlay's state between taps: the hosting content view, the root frame and grid,
    /// the action names and the current rotation angle.
    /// </summary>
    public class EditFoto 
    {
        /// <summary>
        /// Returns the larger side of the main page, whatever the device orientation, so sizes stay
        /// the same in portrait and landscape.
        /// </summary>
        private double Height
        {
            get
            {
                var item = Application.Current.MainPage;
                if (item.Height > item.Width)
                {
                    return item.Height;
                }

                return item.Width;
            }
        }
        /// <summary>
        /// Returns the smaller side of the main page; on equal sides both this and Height return
        /// the width.
        /// </summary>
        private double Width
        {
            get
            {
                var item = Application.Current.MainPage;
                if (item.Height < item.Width)
                {
                    return item.Height;
                }

                return item.Width;
            }
        }

        /// <summary>
        /// Builds a fresh map of the window size as fractions of Width and Height on every read.
        /// Example: on a 400 by 800 page the root frame asks for 400 × 0.7 = 280 wide and 800 × 0.4
        /// = 320 tall.
        /// </summary>
        private Dictionary<string, double> RatioMainWindow
        {
            get
            {
                var collection = new Dictionary<string, double>();

                collection.Add("width", 0.7);
                collection.Add("height", 0.4);
                
                if(Width / Height > 2)
                {
                    collection["width"] = 0.5;
                    collection["height"] = 0.8;
                }

                return collection;
            }
        }


        /// <summary>
        /// Action names read from the constructor JSON; while either is null or empty, saving or
        /// deleting only shows an error.
        /// </summary>
        private string ActionSave;
        private string ActionDelete;
        /// <summary>
        /// Menu title, shown as HTML in the menu label; JSON "titleText" can replace it.
        /// </summary>
        private string TitleText = "Выберите действие";

        private Element StartElement;
        private ContentView MainContentView;
        private Frame RootFrame;
        private Grid RootGrid;
        private Frame MenuFrame;
        private FileResult FileResult;
        /// <summary>
        /// Angle passed to the next rotation; RotateFoto steps it by 90 and wraps it, so it is not
        /// reset when a new photo is chosen.
        /// </summary>
        private int CurAngle = 90;

        /// <summary>
        /// startElement must contain the "SecondContentView" element that Init looks up. param is
        /// optional JSON; only string values of "titleText", "actionSave" and "actionDelete" are
        /// used, and any other type or a non-object root is ignored.
        /// </summary>
        public EditFoto(Element startElement, string param)
        {
            StartElement = startElement;

            if (!string.IsNullOrEmpty(param))
            {
                // JsonDocument.Parse throws on malformed text, so a bad param fails the
                // constructor; the using frees the document after the strings are copied out.
                using var data = JsonDocument.Parse(param);
                var item = data.RootElement;
                if (item.ValueKind == JsonValueKind.Object)
                {
                    if (item.TryGetProperty("titleText", out var titleValue) && titleValue.ValueKind == JsonValueKind.String)
                    {
                        TitleText = titleValue.GetString();
                    }

                    if (item.TryGetProperty("actionSave", out var saveValue) && saveValue.ValueKind == JsonValueKind.String)
                    {
                        ActionSave = saveValue.GetString();
                    }

                    if (item.TryGetProperty("actionDelete", out var deleteValue) && deleteValue.ValueKind == JsonValueKind.String)
                    {
                        ActionDelete = deleteValue.GetString();
                    }
                }
             }
        }

        public void Init()
        {
            // With no such element Init does nothing, and nothing is built or shown.
            var item = CollectionTools.GetElementByName(StartElement, "SecondContentView");
            if(item != null)
            {
                // The as cast yields null if the found element is not a ContentView, and the code
                // below assumes it is one.
                MainContentView = item as ContentView;

                // Открыли окно
            Device.BeginInvokeOnMainThread(() =>
            {
                // UI changes are queued on the main thread so Init can be called from any thread.
                MainContentView.BackgroundColor = Color.FromHex("#48000000");
                MainContentView.IsVisible = true;
                MainContentView.HorizontalOptions = LayoutOptions.FillAndExpand;
                MainContentView.VerticalOptions = LayoutOptions.FillAndExpand;
            });
                // Строим основное окно
                BuildMainWindow();

                // Формируем меню основное
                BuildSelectMenu();
            }
            

        }

        private void BuildMainWindow()
        {

            // Both the root frame and its grid are kept in fields, because every later screen is
            // placed in RootGrid and resizes RootFrame.
            RootFrame = new Frame()
            {
                Margin = new Thickness(10),
                Padding = new Thickness(0),
                HeightRequest = Height * RatioMainWindow["height"],
                WidthRequest = Width * RatioMainWindow["width"],
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                HasShadow = false
            };


            RootGrid = new Grid
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            };


            RootFrame.Content = RootGrid;

            // The frame is attached on the main thread. The menu is added to RootGrid afterwards,
            // so it shows up inside the already attached frame.
            Device.BeginInvokeOnMainThread(() =>
            {
                MainContentView.Content = RootFrame;
            });
        }

        private void BuildSelectMenu()
        {

            // The height is reset because the crop view changes it to fit the photo; coming back
            // through cancel or close needs the menu size again.
            RootFrame.HeightRequest = Height * RatioMainWindow["height"];


            // Кнопка: выбрать из галереи
            var btn1 = BuildButton("Выбрать из галереи");

            // Each menu item is a StackLayout with a tap recognizer rather than a Button, so the
            // tap commands just start the async work and do not wait for it.
            btn1.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    openFolder("folder");

                })
            });

            // Сделать фото
            var btn2 = BuildButton("Сделать фото");
            btn2.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    openFolder("camera");
                })
            });


            // Удалить фото
            var btn3 = BuildButton("Удалить Фото");

            btn3.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    deleteFoto();
                })
            });


            // Отмены
            var btn4 = BuildButton("Отмена");

            btn4.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    CloseMainWindow();
                })
            });

            

            // Меню
            MenuFrame = new Frame {
                CornerRadius = 10,
                Margin = new Thickness(0),
                BorderColor = Color.LightGray,
                Padding = new Thickness(1,0),
                BackgroundColor = Color.White,
                HasShadow = false
            };
            
            // Rows alternate content with 1-unit separator rows: title in row 0, then the four
            // buttons in rows 2, 4, 6 and 8, each followed by a line.
            var layout = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                RowDefinitions = 
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }
                }
            };
            // TextType.Html lets the title from JSON carry markup.
            layout.Children.Add(new Label() {
                Text = TitleText, 
                TextType = TextType.Html,
                Padding = new Thickness(10),
                BackgroundColor = Color.White,
                Margin = new Thickness(2),
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 14,
                TextColor = Color.Black,
            }, 0, 0);
            layout.Children.Add(BuildBoxLine(), 0, 1);
            layout.Children.Add(btn1, 0, 2);
            layout.Children.Add(BuildBoxLine(), 0, 3);
            layout.Children.Add(btn2, 0, 4);
            layout.Children.Add(BuildBoxLine(), 0, 5);
            layout.Children.Add(btn3, 0, 6);
            layout.Children.Add(BuildBoxLine(), 0, 7);
            layout.Children.Add(btn4, 0, 8);
            layout.Children.Add(BuildBoxLine(), 0, 9);
            MenuFrame.Content = layout;
            RootGrid.Children.Add(MenuFrame);
        }


        /// <summary>
        /// Builds a menu item as a padded StackLayout holding one centered red label; callers add
        /// the tap recognizer themselves.
        /// </summary>
        private StackLayout BuildButton(string name)
        {
            var sl = new StackLayout();
            sl.Children.Add(new Label { Text = name, TextColor = Color.FromHex("#d32f2f"), BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand });
            sl.Padding = new Thickness(0, 15);
            return sl;
        }


        /// <summary>
        /// Линия
        /// </summary>
        /// <returns></returns>
        private BoxView BuildBoxLine()
        {
            // Thin full-width separator; the negative side margin stretches it one unit past the
            // frame's side padding of 1, so it touches the border.
            var boxView = new BoxView();
            boxView.BackgroundColor = Color.LightGray;
            boxView.HeightRequest = 1;
            boxView.HorizontalOptions = LayoutOptions.FillAndExpand;
            boxView.Margin = new Thickness(-1,0);
            return boxView;
        }


        /// <summary>
        /// Закрыть окно
        /// </summary>
        private void CloseMainWindow()
        {
            // Убираем контент
            MainContentView.Content = null;
            // Hiding the content view and dropping its content closes the overlay; Init must run
            // again to reopen it.
            MainContentView.IsVisible = false;
        }


        #region Работа с фото


        /// <summary>
        /// type "folder" or "camera" is passed on to PhotoEdit.GetPhoto. If it leaves photo null,
        /// for example when nothing was picked, the menu stays as it is.
        /// </summary>
        private async void openFolder(string type)
        {
            PhotoEdit photo = new PhotoEdit();
            await photo.GetPhoto(type);
            if (photo.photo != null)
            {
                // The crop view gets PhotoEdit's canvases and the file result, so later rotate and
                // save steps work on the same file.
                BuildCropperWindow(photo.cropperCanvas, photo.imageCanvas, photo.photo);
            }
        }

        private void BuildCropperWindow(PhotoCropperCanvasView cropperCanvas, PhotoCropperCanvasImage imageCanvas, FileResult file)
        {

            // Чистим окно            
            GridRootClear();

            // On iOS the main page gesture is turned off while cropping so drags reach the
            // cropper; GridRootClear turns it back on.
            if (Device.RuntimePlatform == Device.iOS)
            {
                App.MainPageInstance.IsGestureEnabled = false;
            }


            // The frame fits the clamped image height plus 50 for the footer row. Example: on an
            // 800-high page a 1200-high bitmap clamps to 560, so the frame asks for 610.
            RootFrame.HeightRequest = HeightCropper(imageCanvas.CroppedBitmap.Height) + 50;

            // Frame с ползунками и холстом
            var frameMain = new Frame()
            {
                CornerRadius = 10,
                Margin = new Thickness(0),
                BorderColor = Color.LightGray,
                Padding = new Thickness(1,0),
                BackgroundColor = Color.White,
                HasShadow =  false
            };

            // Выбранное фото 
            var frameCropperImage = new Frame()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                HasShadow = false,
                IsClippedToBounds = true,
                HeightRequest = HeightCropper(imageCanvas.CroppedBitmap.Height),
                CornerRadius = 0
            };


            
            var imageGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                }
            };


            // The image canvas and the cropper canvas share cell 0,0; the cropper is added second,
            // so it is drawn on top as a transparent overlay.
            imageGrid.Children.Add(new Frame()
            {
                Content = imageCanvas,
                Padding = new Thickness(5),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            }, 0, 0);


            imageGrid.Children.Add(new Frame()
            {
                Content = cropperCanvas,
                Padding = new Thickness(5),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            }, 0, 0);



            frameCropperImage.Content = imageGrid;
           

            // Кнопки отмены и сохранения
            var btn1 = BuildButton("Отменить");

            // Cancel drops the photo and rebuilds the menu; GridRootClear also turns the iOS
            // gesture back on.
            btn1.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    GridRootClear();
                    BuildSelectMenu();
                })
            });


            // Кнопка крутить фото
            var btn2 = new StackLayout()
            {
                Children = 
                {
                    new Image()
                    {
                        Source = "rotate.png",
                        Aspect = Aspect.AspectFit,
                        Margin = new Thickness(5),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        HeightRequest = 40
                    }
                },
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 50
            };

            // Rotation works on the file this crop view was built with and then rebuilds the view
            // from PhotoEdit's result.
            btn2.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    RotateFoto(file);
                })
            });


            // Кнопка сохранить
            var btn3 = BuildButton("Сохранить");

            // Saving takes the cropper canvas, because its CroppedBitmap holds the selected area.
            btn3.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    saveFoto(cropperCanvas, file);
                })
            });


            // Весь футер Большой
            var footerGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                },
                RowSpacing = 0,
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };
            // Footer columns are sized 2:1:2, so cancel and save get equal wide cells around the
            // narrow rotate icon.
            footerGrid.Children.Add(btn1, 0, 0);
            footerGrid.Children.Add(btn2, 1, 0);
            footerGrid.Children.Add(btn3, 2, 0);



            // Весь контент для обрезания и footer
            var mainGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                }
            };
            mainGrid.Children.Add(frameCropperImage, 0, 0);
            mainGrid.Children.Add(BuildBoxLine(), 0, 1);
            mainGrid.Children.Add(footerGrid, 0, 2);
            frameMain.Content = mainGrid;

            // Добавляем кропер
            RootGrid.Children.Add(frameMain);
        }

        /// <summary>
        /// Swaps the crop view for a preview of the cropped bitmap with a close button, writes the
        /// bitmap as PNG into app data and submits it as a "file" field to ActionSave. Without
        /// ActionSave it only shows an error and leaves the crop view open.
        /// </summary>
        private async void saveFoto(PhotoCropperCanvasView cropperCanvas, FileResult file)
        {

            if (!string.IsNullOrEmpty(ActionSave))
            {
                // Resets the window to the menu size before the preview; the Frame below sets the
                // same value again.
                RootFrame.HeightRequest = Height * RatioMainWindow["height"];

                // The bitmap is read before GridRootClear removes the cropper from the grid.
                var bitmap = cropperCanvas.CroppedBitmap;
                GridRootClear();
                var canvasView = new SKCanvasView();
                // The preview redraws on each PaintSurface, clearing the surface and fitting the
                // bitmap centered with its aspect kept.
                canvasView.PaintSurface += (s, args) =>
                {
                    var info = args.Info;
                    SKCanvas canvas = args.Surface.Canvas;

                    canvas.Clear();

                    

                    canvas.DrawBitmap(bitmap, info.Rect, BitmapStretch.Uniform, BitmapAlignment.Center, BitmapAlignment.Center, null);
                };



                // Кнопка: закрыть
                var btn1 = BuildButton("Закрыть");
                btn1.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        GridRootClear();
                        BuildSelectMenu();
                    })
                });

                RootGrid.Children.Add(new Grid
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    BackgroundColor = Color.White,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                },
                    Children =
                    {
                        {
                            new Frame
                            {
                                CornerRadius = 0,
                                Margin = new Thickness(0),
                                BorderColor = Color.LightGray,
                                Padding = new Thickness(1,0),
                                BackgroundColor = Color.White,
                                HasShadow = false,
                                Content = canvasView,
                                HeightRequest = RootFrame.HeightRequest =  Height * RatioMainWindow["height"]
                            },
                            0, 0
                        },
                        {
                            btn1, 0, 1
                        }
                    }
                });

                // Pixels are wrapped in an SKImage without a separate copy step and encoded;
                // AsStream(true) gives the stream ownership of the encoded data, so disposing the
                // stream frees it.
                using var pixmap = bitmap.PeekPixels();
                using var image = SKImage.FromPixels(pixmap);
                using var stream = image.Encode().AsStream(true);
                
                // The name keeps the picked file's base name with a .png extension, for example
                // "IMG_1.jpg" becomes "IMG_1.png", so saving the same photo again overwrites the
                // earlier file.
                var newFile = System.IO.Path.Combine(FileSystem.AppDataDirectory, Path.ChangeExtension(file.FileName ?? "", "png"));

                using (var newStream = File.Create(newFile))
                    await stream.CopyToAsync(newStream);

                var payloadFile = new FileResult(newFile);

                var properties = new Dictionary<string, ActionFormViewModel.FieldsPayload>();

                // The payload holds one field keyed and named by the new file name, with the
                // FileResult itself as its value.
                properties.Add(payloadFile.FileName, new ActionFormViewModel.FieldsPayload()
                {
                    Name = payloadFile.FileName,
                    Type = "file",
                    Title = payloadFile.FileName,
                    Value = payloadFile
                });


                // The view model is created with null and used only to send the fields to the
                // action named by ActionSave.
                var load = new ActionFormViewModel(null);
                load.Submit(properties.Values.ToArray(), ActionSave);
            }else {
                Tools.DisplayError("Отсутсвуют ActionSave. Сохранить не возможно");
            }
        }


        private async void RotateFoto(FileResult file)
        {

            PhotoEdit photo = new PhotoEdit();

            // The angle is wrapped before use, so passed values run 90, 180, 270, 0, 90 and so on:
            // after 270 the field becomes 360, which the next call resets to 0.
            if(CurAngle > 270)
            {
                CurAngle = 0;
            }

            await photo.RotateFoto(file, CurAngle);

            // The angle is raised even when PhotoEdit returns no photo, so a failed rotation still
            // moves to the next angle.
            CurAngle += 90;

            if (photo.photo != null)
            {

                BuildCropperWindow(photo.cropperCanvas, photo.imageCanvas, photo.photo);

            }
        }

        private async void deleteFoto()
        {
            if (!string.IsNullOrEmpty(ActionDelete))
            {
                // The overlay is closed before submitting, and ActionDelete gets an empty field
                // array.
                GridRootClear(true);
                var properties = new Dictionary<string, ActionFormViewModel.FieldsPayload>();

                var load = new ActionFormViewModel(null);
                load.Submit(properties.Values.ToArray(), ActionDelete);
            }
            else
            {
                Tools.DisplayError("Отсутсвуют ActionDelete. Удаление не возможно");
            }
        }

        private void GridRootClear(bool closeWindow = false)
        {
            // Turns the iOS gesture back on that BuildCropperWindow turned off; this is harmless
            // when it was never turned off.
            if (Device.RuntimePlatform == Device.iOS)
            {
                App.MainPageInstance.IsGestureEnabled = true;
            }

            // Очищаем колонку на основом окне
            RootGrid.Children.Clear();

            // Only deleteFoto passes true; the other callers clear the grid and then build a new
            // screen in the same window.
            if (closeWindow) // Закрываем основное окно
            {
                // Закрываем основное окно
                CloseMainWindow();
            }
        }

        /// <summary>
        /// Clamps a bitmap height to 70% of the current main page height. Example: with a page 800
        /// high, 1200 becomes 560 and 400 stays 400. The page height is read directly here, not the
        /// larger side used by Height.
        /// </summary>
        private double HeightCropper(double h)
        {
            var MainWindowHeight = Application.Current.MainPage.Height;
            

            if (h > MainWindowHeight * 0.7)
            {
                h = MainWindowHeight * 0.7;
            }


            return h;
        }
        #endregion

    }
}
