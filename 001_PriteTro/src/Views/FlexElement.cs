/*
 * Holds the description of one view in a flexible layout: its type, XAML id, content, style values
 * as raw strings, grid definitions, children and image sources. TuggleImageSource cycles through
 * the image sources and raises PropertyChanged for ImageSource, so a binding follows the current
 * image.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace PriteTro.Views
{
    public class FlexElement : ICloneable, INotifyPropertyChanged
    {
        public FlexElement(string type)
        {
            Type = type;
        }

        public string Type;
        public string XamlElementID;
        public string Content;
        public string TextProperties;

        public string text;
        public string fontSize;
        public string fontAttributes;
        public string textColor;
        public string backgroundColor;
        public string padding;
        public string margin;
        public string isVisible;
        public string columnSpacing;
        public string rowSpacing;
        public string cornerRadius;
        public string isClippedToBounds;
        public string heightRequest;
        public string widthRequest;
        public string hasShadow;
        public string aspect;
        public string gridColumn;
        public string gridRow;
        public string commandParameter;

        public string[] gridRowDefinitionHeight = new string[0];
        public string[] gridColumnDefinitionWidth = new string[0];
        public string[] imageSourceStrings = new string[0];

        List<FlexElement> childs = new List<FlexElement>();
        public List<FlexElement> Childs
        {
            get => childs;
            // Assigning null gives an empty list, so Childs is never null.
            set => childs = value ?? new List<FlexElement>();
        }

        ImageSource[] imageSources = new ImageSource[0];
        int imageIndex;

        /// <summary>
        /// Write-only. Assigning resets to the first image and notifies ImageSource; null becomes
        /// an empty array.
        /// </summary>
        public ImageSource[] SetImageSources
        {
            set
            {
                imageSources = value ?? new ImageSource[0];
                imageIndex = 0;
                OnPropertyChanged("ImageSource");
            }
        }

        public ImageSource ImageSource => imageSources.Length > 0 ? imageSources[imageIndex] : null;

        public void TuggleImageSource()
        {
            if (imageSources.Length < 2)
                return;
            // The index wraps around, e.g. with three images it goes 0, 1, 2, 0.
            imageIndex = (imageIndex + 1) % imageSources.Length;
            OnPropertyChanged("ImageSource");
        }

        public object Clone()
        {
            // MemberwiseClone copies references, so the clone shares the Childs list and the
            // arrays with the original. The event is cleared so the copy does not notify the
            // original's listeners.
            var copy = (FlexElement)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
