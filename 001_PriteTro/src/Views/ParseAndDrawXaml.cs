/*
 * Builds Xamarin.Forms views from a XAML-like template string in two passes, filling placeholders
 * from a DataElement of key/value pairs. ParseOneLvlXaml uses regular expressions to find the
 * top-level tags of a string, recurses into each tag's inner text to form a tree of FlexElement
 * descriptors, and uses ParseTagParams to move recognised attributes into descriptor fields.
 * FlexToXaml and FlexToSpan then walk that tree and create Grid, Frame, Image, Label and Span
 * objects, replacing any "Bind#key" value with the matching data entry. Parsing must run before
 * building, because building reads only the parsed fields. XamlElementID, written on each
 * descriptor as its view is created, is how a parent Grid finds the row and column for each child
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriteTro.CollectionStuff;
using PriteTro.CollectionStuff.Data;
using static PriteTro.CollectionStuff.Data.Collection;

namespace PriteTro.Views
{
    /// <summary>
    /// Methods work on their arguments and change the FlexElement objects passed to them, for
    /// example by filling parsed fields and XamlElementID.
    /// </summary>
    public static class ParseAndDrawXaml
    {
        #region TO XAML
        /// <summary>
        /// Turns the children of a Label descriptor into Span objects; returns an empty list when
        /// no child is a Span.
        /// </summary>
        public static List<Span> FlexToSpan(List<FlexElement> fEList, DataElement data)
        {
            var resultSpans = new List<Span>();
            foreach (var el in fEList)
            {
                // Elements of any other type are skipped, so a TapGestureRecognizer or nested tag
                // under a Label produces no span.
                if (el.Type == "Span")
                {
                    var xamlEl = new Span();
                    // Records the new span's Id on its descriptor, which is how each created
                    // object is tied back to the descriptor it came from.
                    el.XamlElementID = xamlEl.Id.ToString();
                    if (el.text != null && el.text.Trim() != "")
                    {
                        var text = el.text;
                        // A value such as "Bind#Title" is looked up in data; a plain value is used
                        // as written.
                        text = text.Contains("Bind#") ? GetValueFromData(text, data) : text;
                        xamlEl.Text = text;
                    }

                    if (el.fontSize != null && el.fontSize.Trim() != "")
                    {
                        var fsSize = el.fontSize;
                        fsSize = fsSize.Contains("Bind#") ? GetValueFromData(fsSize, data) : fsSize;
                        // When the size is neither a named size nor a number the parse returns
                        // false, and FontSize keeps its default.
                        if (ParseStringToSize(fsSize, out double resFSSize))
                        {
                            xamlEl.FontSize = resFSSize;
                        }
                    }

                    if (el.fontAttributes != null && el.fontAttributes.Trim() != "")
                    {
                        var fsAttributes = el.fontAttributes;
                        fsAttributes = fsAttributes.Contains("Bind#") ? GetValueFromData(fsAttributes, data) : fsAttributes;
                        xamlEl.FontAttributes = GetFontAttributes(fsAttributes);
                    }

                    resultSpans.Add(xamlEl);
                }
            }

            return resultSpans;
        }


        /// <summary>
        /// Recursively builds one view for each Grid, Frame, Image or Label descriptor in fEList,
        /// in list order. page supplies the image cache and the tap handler, data resolves "Bind#"
        /// values, and fEBindingList collects the descriptor clones that images are bound to.
        /// </summary>
        public static List<View> FlexToXaml(List<FlexElement> fEList, FlexCollectionPage page, DataElement data, List<FlexElement> fEBindingList)
        {
            var resultViews = new List<View>();
            foreach (var el in fEList)
            {
                var tag = el.Type;
                // There is no default case, so descriptors of other types (Span,
                // TapGestureRecognizer, definition tags) add nothing to resultViews.
                switch (tag)
                {
                    case "Grid":
                        var newGrid = new Grid();
                        el.XamlElementID = newGrid.Id.ToString();
                        // Reads the arrays that ParseOneLvlXaml fills only for a Grid that has a
                        // closing tag; each string becomes one row or column in order.
                        var gridRowDefinitionsString = el.gridRowDefinitionHeight;
                        for (var i = 0; i < gridRowDefinitionsString.Length; i++)
                        {
                            var str = gridRowDefinitionsString[i];
                            var rowDefinition = new RowDefinition();
                            // For example "Auto" becomes GridLength.Auto, "2*" becomes 2 star, and
                            // "100" becomes 100 absolute units.
                            rowDefinition.Height = GetGridLength(str);
                            newGrid.RowDefinitions.Add(rowDefinition);
                        }
                        var gridColumnDefinitionsString = el.gridColumnDefinitionWidth;
                        for (var i = 0; i < gridColumnDefinitionsString.Length; i++)
                        {
                            var str = gridColumnDefinitionsString[i];
                            var columnDefinition = new ColumnDefinition();
                            columnDefinition.Width = GetGridLength(str);
                            newGrid.ColumnDefinitions.Add(columnDefinition);
                        }
                        if (el.Childs.Count > 0)
                        {
                            // The recursive call writes each child's XamlElementID as its view is
                            // created, and the GetGridRow and GetGridColumn lookups below depend
                            // on that.
                            var newViews = FlexToXaml(el.Childs, page, data, fEBindingList);
                            foreach (var view in newViews)
                            {
                                int row;
                                int column;
                                // An Image marked FlexLayout.AlignSelf="Center" comes back wrapped
                                // in a FlexLayout whose own Id is recorded nowhere, so the lookup
                                // uses the Id of the wrapped image instead.
                                if (view is FlexLayout fl)
                                {
                                    row = int.TryParse(GetGridRow(fl.Children[0].Id.ToString(), el.Childs), out var resRow) ? resRow : -1;
                                    column = int.TryParse(GetGridColumn(fl.Children[0].Id.ToString(), el.Childs), out var resColumn) ? resColumn : -1;
                                }
                                else
                                {
                                    row = int.TryParse(GetGridRow(view.Id.ToString(), el.Childs), out var resRow) ? resRow : -1;
                                    column = int.TryParse(GetGridColumn(view.Id.ToString(), el.Childs), out var resColumn) ? resColumn : -1;
                                }
                                // A missing or non-numeric Grid.Row or Grid.Column gives -1, and
                                // the view is then added without an explicit cell.
                                if (row >= 0 && column >= 0)
                                {
                                    // This Grid.Children.Add overload takes the column (left)
                                    // before the row (top).
                                    newGrid.Children.Add(view, column, row);
                                }
                                else
                                {
                                    newGrid.Children.Add(view);
                                }
                            }
                        }
                        // Every optional attribute below follows the same steps: skip it when null
                        // or blank, resolve a "Bind#" value, parse it, and set the property only
                        // when parsing succeeds. For example "10,5" gives Thickness(10, 5), while
                        // "Auto" fails to parse and leaves Padding unchanged.
                        if (el.padding != null && el.padding.Trim() != "")
                        {
                            var padStr = el.padding;
                            padStr = padStr.Contains("Bind#") ? GetValueFromData(padStr, data) : padStr;
                            if (ThicknessParse(padStr, out Thickness padThick))
                            {
                                newGrid.Padding = padThick;
                            }
                        }
                        if (el.margin != null && el.margin.Trim() != "")
                        {
                            var marginStr = el.margin;
                            marginStr = marginStr.Contains("Bind#") ? GetValueFromData(marginStr, data) : marginStr;
                            if (ThicknessParse(marginStr, out Thickness padThick))
                            {
                                newGrid.Margin = padThick;
                            }
                        }
                        if (el.isVisible != null && el.isVisible.Trim() != "")
                        {
                            var isVisStr = el.isVisible;
                            isVisStr = isVisStr.Contains("Bind#") ? GetValueFromData(isVisStr, data) : isVisStr;
                            // bool.TryParse ignores case, so "True" and "false" are both accepted;
                            // any other text leaves IsVisible unchanged.
                            if (bool.TryParse(isVisStr, out var resBool))
                            {
                                newGrid.IsVisible = resBool;
                            }
                        }
                        if (el.columnSpacing != null && el.columnSpacing.Trim() != "")
                        {
                            var cSpacing = el.columnSpacing;
                            cSpacing = cSpacing.Contains("Bind#") ? GetValueFromData(cSpacing, data) : cSpacing;
                            // The spacing is parsed as a double with the current culture's number
                            // format.
                            if (double.TryParse(cSpacing, out var resultCS))
                            {
                                newGrid.ColumnSpacing = resultCS;
                            }
                        }
                        if (el.rowSpacing != null && el.rowSpacing.Trim() != "")
                        {
                            var rSpacing = el.rowSpacing;
                            rSpacing = rSpacing.Contains("Bind#") ? GetValueFromData(rSpacing, data) : rSpacing;
                            if (double.TryParse(rSpacing, out var resultCS))
                            {
                                newGrid.RowSpacing = resultCS;
                            }
                        }

                        resultViews.Add(newGrid);
                        break;
                    case "Frame":
                        var newFrame = new Frame();
                        el.XamlElementID = newFrame.Id.ToString();
                        // With several children, the first view built becomes the Frame's content.
                        // The TapGestureRecognizer children produce no view themselves, so they
                        // are handled in the loop below.
                        if (el.Childs.Count > 1)
                        {
                            var newViews = FlexToXaml(el.Childs, page, data, fEBindingList);
                            newFrame.Content = newViews[0];
                            foreach (FlexElement child in el.Childs)
                            {
                                // The GestureRecognizers wrapper tag was removed during parsing,
                                // so tap recognizers appear as direct children of the Frame
                                // descriptor.
                                if (child.Type == "TapGestureRecognizer")
                                {
                                    var tapRec = new TapGestureRecognizer();
                                    // The command parameter is always passed through
                                    // GetValueFromData, whether or not it carries "Bind#". A key
                                    // found in data is replaced by its value, and an unknown key
                                    // stays literal. The child must carry a CommandParameter,
                                    // because GetValueFromData dereferences the key.
                                    tapRec.CommandParameter = new FlexCommanParameter(GetValueFromData(child.commandParameter, data), data);
                                    // Every tap on the Frame is routed to the page's DoAction
                                    // handler, which receives the FlexCommanParameter stored on
                                    // the recognizer.
                                    tapRec.Tapped += page.DoAction;
                                    newFrame.GestureRecognizers.Add(tapRec);
                                }
                            }
                        }
                        // With a single child there is no recognizer to attach; the only view
                        // built becomes the content.
                        if (el.Childs.Count == 1)
                        {
                            var newViews = FlexToXaml(el.Childs, page, data, fEBindingList);
                            newFrame.Content = newViews[0];
                        }
                        if (el.padding != null && el.padding.Trim() != "")
                        {
                            var padStr = el.padding;
                            padStr = padStr.Contains("Bind#") ? GetValueFromData(padStr, data) : padStr;
                            if (ThicknessParse(padStr, out Thickness padThick))
                            {
                                newFrame.Padding = padThick;
                            }
                        }
                        if (el.margin != null && el.margin.Trim() != "")
                        {
                            var marginStr = el.margin;
                            marginStr = marginStr.Contains("Bind#") ? GetValueFromData(marginStr, data) : marginStr;
                            if (ThicknessParse(marginStr, out Thickness padThick))
                            {
                                newFrame.Margin = padThick;
                            }
                        }
                        if (el.isVisible != null && el.isVisible.Trim() != "")
                        {
                            var isVisStr = el.isVisible;
                            isVisStr = isVisStr.Contains("Bind#") ? GetValueFromData(isVisStr, data) : isVisStr;
                            if (bool.TryParse(isVisStr, out var resBool))
                            {
                                newFrame.IsVisible = resBool;
                            }
                        }
                        if (el.cornerRadius != null && el.cornerRadius.Trim() != "")
                        {
                            var cornerRadius = el.cornerRadius;
                            cornerRadius = cornerRadius.Contains("Bind#") ? GetValueFromData(cornerRadius, data) : cornerRadius;
                            // CornerRadius accepts only whole numbers here; a value such as "4.5"
                            // fails int.TryParse and is ignored.
                            if (int.TryParse(cornerRadius, out var resInt))
                            {
                                newFrame.CornerRadius = resInt;
                            }
                        }
                        if (el.isClippedToBounds != null && el.isClippedToBounds.Trim() != "")
                        {
                            var IsClippedToBounds = el.isClippedToBounds;
                            IsClippedToBounds = IsClippedToBounds.Contains("Bind#") ? GetValueFromData(IsClippedToBounds, data) : IsClippedToBounds;
                            if (bool.TryParse(IsClippedToBounds, out var resBool))
                            {
                                newFrame.IsClippedToBounds = resBool;
                            }
                        }
                        if (el.heightRequest != null && el.heightRequest.Trim() != "")
                        {
                            var heightRequest = el.heightRequest;
                            // The special value "Width", compared without regard to case, makes
                            // the Frame's height follow its own width instead of being parsed as a
                            // number.
                            if (el.heightRequest.ToLower() == "Width".ToLower())
                            {
                                newFrame.HeightRequest = newFrame.Width;
                                // With a null descriptor, FlexBinding binds HeightRequest to the
                                // Frame's own Width, so the height is updated each time the width
                                // changes after layout.
                                FlexBinding(newFrame, null, "Width", Frame.HeightRequestProperty, fEBindingList);
                            }
                            else
                            {
                                heightRequest = heightRequest.Contains("Bind#") ? GetValueFromData(heightRequest, data) : heightRequest;
                                if (int.TryParse(heightRequest, out var resInt))
                                {
                                    newFrame.HeightRequest = resInt;
                                }
                            }
                        }
                        if (el.hasShadow != null && el.hasShadow.Trim() != "")
                        {
                            var hasShadowStr = el.hasShadow;
                            hasShadowStr = hasShadowStr.Contains("Bind#") ? GetValueFromData(hasShadowStr, data) : hasShadowStr;
                            if (bool.TryParse(hasShadowStr, out var resBool))
                            {
                                newFrame.HasShadow = resBool;
                            }
                        }
                        resultViews.Add(newFrame);
                        break;
                    case "Image":
                        // Expects imageSourceStrings to have been set by ParseTagParams from the
                        // ConverterParameter, normally as a key and the same key with "Alter"
                        // appended.
                        var srsArr = new ImageSource[el.imageSourceStrings.Length];
                        for (var iterI = 0; iterI < el.imageSourceStrings.Length; iterI++)
                        {
                            // Each key is resolved directly against data, without needing "Bind#".
                            // The resulting source is then taken from or stored in the page's
                            // FlexImageCacher, so repeated keys share one ImageSource.
                            srsArr[iterI] = GetImageSource(GetValueFromData(el.imageSourceStrings[iterI], data), page.FlexImageCacher);
                        }
                        // The descriptor receives the resolved sources, and its ImageSource
                        // property supplies the initial Source of the new Image.
                        el.SetImageSources = srsArr;
                        var newImage = new Image() { Source = el.ImageSource };
                        el.XamlElementID = newImage.Id.ToString();
                        // Binds Image.Source to ImageSource on a clone of this descriptor that is
                        // stored in fEBindingList. Changing that clone's ImageSource later updates
                        // the displayed image.
                        FlexBinding(newImage, el, "ImageSource", Image.SourceProperty, fEBindingList);
                        if (el.Childs != null)
                        {
                            if (el.Childs.Count > 0)
                            {
                                var newViews = FlexToXaml(el.Childs, page, data, fEBindingList);
                                // Tap recognizers on an Image are wired the same way as on a
                                // Frame: the resolved parameter goes into FlexCommanParameter, and
                                // taps are routed to page.DoAction.
                                foreach (var child in el.Childs)
                                {
                                    if (child.Type == "TapGestureRecognizer")
                                    {
                                        var tapRec = new TapGestureRecognizer();
                                        tapRec.CommandParameter = new FlexCommanParameter(GetValueFromData(child.commandParameter, data), data);
                                        tapRec.Tapped += page.DoAction;
                                        newImage.GestureRecognizers.Add(tapRec);
                                    }
                                }
                            }
                        }
                        if (el.aspect != null && el.aspect.Trim() != "")
                        {
                            var aspect = el.aspect;
                            aspect = aspect.Contains("Bind#") ? GetValueFromData(aspect, data) : aspect;
                            // An unrecognised aspect value falls back to AspectFill inside
                            // GetAspect.
                            newImage.Aspect = GetAspect(aspect);
                        }
                        if (el.heightRequest != null && el.heightRequest.Trim() != "")
                        {
                            var heightStr = el.heightRequest;
                            heightStr = heightStr.Contains("Bind#") ? GetValueFromData(heightStr, data) : heightStr;
                            if (int.TryParse(heightStr, out var intHeightResult))
                            {
                                newImage.HeightRequest = intHeightResult;
                            }
                        }
                        if (el.widthRequest != null && el.widthRequest.Trim() != "")
                        {
                            var widthStr = el.widthRequest;
                            widthStr = widthStr.Contains("Bind#") ? GetValueFromData(widthStr, data) : widthStr;
                            if (int.TryParse(widthStr, out var intWidthResult))
                            {
                                newImage.WidthRequest = intWidthResult;
                            }
                        }
                        // The check is for this exact attribute text, which stays in
                        // TextProperties because ParseTagParams has no pattern for it.
                        if (el.TextProperties.Contains("FlexLayout.AlignSelf=\"Center\""))
                        {
                            // The wrapper FlexLayout takes the image's place in resultViews, which
                            // is why the Grid placement code looks at the wrapper's first child.
                            var flex = new FlexLayout();
                            flex.Children.Add(newImage);
                            flex.AlignContent = FlexAlignContent.Center;
                            resultViews.Add(flex);
                        }
                        else
                        {
                            resultViews.Add(newImage);
                        }
                        break;
                    case "Label":
                        var newLabel = new Label();

                        // Span children, lifted out of the removed Label.FormattedText and
                        // FormattedString wrappers, are gathered into one FormattedString in
                        // document order.
                        if (el.Childs != null && el.Childs.Count > 0)
                        {
                            var newFS = new FormattedString();
                            foreach (var sp in FlexToSpan(el.Childs, data))
                            {
                                newFS.Spans.Add(sp);
                            }
                            newLabel.FormattedText = newFS;
                        }

                        if (el.textColor != null && el.textColor.Trim() != "")
                        {
                            var textColor = el.textColor;
                            textColor = textColor.Contains("Bind#") ? GetValueFromData(textColor, data) : textColor;
                            // The value goes straight to Color.FromHex, so it is read as a hex
                            // code such as #FF0000; unlike the numeric attributes, no TryParse
                            // check runs first.
                            newLabel.TextColor = Color.FromHex(textColor);
                        }

                        // Text and FormattedText can both be set when a Label has a Text attribute
                        // as well as Span children.
                        if (el.text != null && el.text.Trim() != "")
                        {
                            var textString = el.text;
                            textString = textString.Contains("Bind#") ? GetValueFromData(textString, data) : textString;
                            newLabel.Text = textString;
                        }

                        if (el.fontSize != null && el.fontSize.Trim() != "")
                        {
                            var fsSize = el.fontSize;
                            fsSize = fsSize.Contains("Bind#") ? GetValueFromData(fsSize, data) : fsSize;
                            if (ParseStringToSize(fsSize, out var resFSSize))
                            {
                                newLabel.FontSize = resFSSize;
                            }
                        }

                        if (el.fontAttributes != null && el.fontAttributes.Trim() != "")
                        {
                            var fsAttributes = el.fontAttributes;
                            fsAttributes = fsAttributes.Contains("Bind#") ? GetValueFromData(fsAttributes, data) : fsAttributes;
                            newLabel.FontAttributes = GetFontAttributes(fsAttributes);
                        }
                        // The Id is recorded before the Label is returned, so a parent Grid can
                        // find its Grid.Row and Grid.Column.
                        el.XamlElementID = newLabel.Id.ToString();
                        resultViews.Add(newLabel);
                        break;
                }
            }
            return resultViews;
        }
        #endregion
        #region LOAD XML
        /// <summary>
        /// Parses one level of tags from a template string, then recurses into each element's inner
        /// text to build its Childs. Returns null when the string holds no opening tag.
        /// </summary>
        public static List<FlexElement> ParseOneLvlXaml(string sListXamlTemplate)
        {
            // Matches from "<" followed by a word character to the last ">" on the same line,
            // because "." does not match a newline. Each opening tag is therefore expected on its
            // own line; two tags on one line merge into one match.
            var regexSingleTag = @"<(\w)(.)*((>)|(/>))";
            // Matches closing tags made of word characters, spaces, "=", commas, quotes or
            // backslashes. A dotted name such as </Grid.ColumnDefinitions> does not match, so
            // dotted property-element tags are never paired.
            var regexCloseTag = @"</((\w)|(\s)|[=,"",\\])*>";

            // Removing the FormattedText wrappers leaves each Span as a direct child of its Label,
            // which is the shape FlexToSpan reads.
            sListXamlTemplate = sListXamlTemplate
                            .Replace("<Label.FormattedText>", "")
                            .Replace("<FormattedString>", "")
                            .Replace("</FormattedString>", "")
                            .Replace("</Label.FormattedText>", "");
            // Removing the GestureRecognizers wrappers puts each TapGestureRecognizer directly
            // under its Frame or Image, where FlexToXaml looks for it.
            sListXamlTemplate = sListXamlTemplate
                            .Replace("<Frame.GestureRecognizers>", "")
                            .Replace("</Frame.GestureRecognizers>", "")
                            .Replace("<Image.GestureRecognizers>", "")
                            .Replace("</Image.GestureRecognizers>", "");

            var resultIncludingElements = new List<FlexElement>();

            var allSingleTags = GetAllMatches(sListXamlTemplate, regexSingleTag);
            var allCloseTags = GetAllMatches(sListXamlTemplate, regexCloseTag);

            string debStrSingleTag = "";
            if (allSingleTags != null)
            {
                foreach (Match matchSingleTag in allSingleTags)
                {
                    debStrSingleTag += "  " + GetTagType(matchSingleTag.Value);
                }
            }
            string debStrCloseTag = "";
            if (allCloseTags != null)
            {
                foreach (Match matchCloseTag in allCloseTags)
                {
                    debStrCloseTag += "  " + matchCloseTag.Value;
                }
            }
            // When no opening tag is found, the result is null rather than an empty list, and the
            // recursive call below stores that null as Childs.
            if (allSingleTags == null) return null;



            // Holds the start positions of every tag that lies inside an already matched element.
            // Those tags are skipped at this level and parsed later by the recursive call on that
            // element's content.
            var fromIdxSkipList = new List<int>();
            foreach (Match matchSingleTag in allSingleTags)
            {
                Match notNestedCloseTag = null;
                var runningMatch = matchSingleTag;
                var runningMatchIsSingleTag = IsSingleTag(runningMatch.Value);
                var runningMatchType = GetTagType(runningMatch.Value);
                var from = matchSingleTag.Index;
                var sourceRunningMatch = matchSingleTag.Value;
                // Platform-specific tags, Size tags, x:Arguments and x:Double values are not
                // turned into elements, and neither is any tag nested in an element already
                // handled.
                if (sourceRunningMatch.Contains("<ios:") ||
                    sourceRunningMatch.Contains("<Size") ||
                    sourceRunningMatch.Contains("<x:Arguments") ||
                    sourceRunningMatch.Contains("<x:Double") ||
                    fromIdxSkipList.Contains(from)
                    ) continue;
                // For an opening tag, finds its matching closing tag: the first later closing tag
                // of the same type for which the same-type openings and closings between the two
                // are balanced.
                if (!runningMatchIsSingleTag)
                {
                    foreach (Match matchCloseTag in allCloseTags)
                    {
                        var notNestedIterCount = 0;
                        // For example, with <Grid> at 0, <Grid> at 10, </Grid> at 30 and </Grid>
                        // at 50, the candidate at 30 has one inner opening and no inner closing,
                        // giving a count of 1. The candidate at 50 has one of each, giving 0, so
                        // 50 is chosen.
                        if (notNestedCloseTag == null && matchCloseTag.Index > from && GetTagType(matchCloseTag.Value) == runningMatchType)
                        {
                            foreach (Match matchSingleIterTag in allSingleTags)
                            {
                                if (matchSingleIterTag.Index > from && matchSingleIterTag.Index < matchCloseTag.Index)
                                {
                                    // Every tag found between the opening tag and a candidate
                                    // closing tag is marked as nested, even when that candidate is
                                    // later rejected.
                                    fromIdxSkipList.Add(matchSingleIterTag.Index);
                                    if (GetTagType(matchSingleIterTag.Value) == runningMatchType)
                                    {
                                        notNestedIterCount++;
                                    }
                                }
                            }
                            foreach (Match matchIterCloseTag in allCloseTags)
                            {
                                if (matchIterCloseTag.Index > from && matchIterCloseTag.Index < matchCloseTag.Index)
                                {
                                    if (GetTagType(matchIterCloseTag.Value) == runningMatchType)
                                    {
                                        notNestedIterCount--;
                                    }

                                }
                            }
                            // Once a match is set, the notNestedCloseTag == null condition stops
                            // any later candidate from replacing it.
                            if (notNestedIterCount == 0) notNestedCloseTag = matchCloseTag;
                        }
                    }

                }
                // Tags with neither a self-closing form nor a matching closing tag produce no
                // element.
                if (notNestedCloseTag != null || runningMatchIsSingleTag)
                {
                    var newElement = new FlexElement(runningMatchType);
                    if (notNestedCloseTag != null)
                    {
                        // Content is the text strictly between the two tags. For example, an
                        // opening tag of length 6 at index 0 and a closing tag at 40 give
                        // Substring(6, 34).
                        var from2 = matchSingleTag.Index + matchSingleTag.Value.Length;
                        var len2 = notNestedCloseTag.Index - matchSingleTag.Index - matchSingleTag.Value.Length;
                        newElement.Content = sListXamlTemplate.Substring(from2, len2);
                        // Grid definitions are read before ReplaceGridDefinitions removes them, so
                        // the definition tags never become child elements in the recursive parse.
                        if (newElement.Type == "Grid")
                        {
                            newElement.gridColumnDefinitionWidth = GetColumnDefinitionWidth(newElement.Content);
                            newElement.gridRowDefinitionHeight = GetRowDefinitionHeight(newElement.Content);
                            newElement.Content = ReplaceGridDefinitions(newElement.Content);
                        }

                    }

                    // TextProperties starts as the raw attribute text; ParseTagParams then cuts
                    // each recognised attribute out of it.
                    newElement.TextProperties = GetTagParams(matchSingleTag.Value);
                    newElement = ParseTagParams(newElement);


                    resultIncludingElements.Add(newElement);
                }
            }
            // Children are parsed only after this whole level is known. Clearing Content
            // afterwards leaves the tree held only in Childs.
            foreach (var el in resultIncludingElements)
            {
                if (el.Content != null && el.Content.Trim() != "")
                {
                    el.Childs = ParseOneLvlXaml(el.Content);
                    el.Content = null;
                }
            }
            return resultIncludingElements;
        }


        /// <summary>
        /// Moves recognised attributes out of TextProperties into descriptor fields and returns the
        /// same instance. Whatever is left over stays in TextProperties for later checks such as
        /// the AlignSelf test.
        /// </summary>
        public static FlexElement ParseTagParams(FlexElement flexElement)
        {
            // Captures "ConverterParameter=key}" inside an image binding. It runs before the "}"
            // characters are stripped further down, which is why the pattern can end with "}".
            var regexImageSource = @"ConverterParameter(\s*)=[\w,_,\s]*(})";
            var regexSource = @"Source(\s*)=(("")|(\""))[\w,{,},\s]*(("")|(\""))";
            var regexBindingContext = @"BindingContext(\s*)=(("")|(\""))([\w,{,},=,\s]|(,))*(("")|(\""))";
            var regexClip = @"Clip(\s*)=(("")|(\""))[\w,{,},\s]*(("")|(\""))";
            // Margin and padding accept only digits, commas and "Auto", so a "Bind#" value does
            // not match these patterns.
            var regexMargin = @"Margin=""((\d)|(auto)|(Auto)|(,))*""";
            var regexPadding = @"Padding=""((\d)|(auto)|(Auto)|(,))*""";
            // Most value patterns allow "#" so that both hex colours and the "Bind#key" form
            // produced below can match.
            var regexTextColor = @"TextColor=""((\d)|(#)|(\w))*""";
            var regexBgColor = @"BackgroundColor=""((\d)|(#)|(\w))*""";
            var regexBorderRadius = @"CornerRadius=""((\d))*""";
            var regexColumnSpacing = @"ColumnSpacing=""((\d))*""";
            var regexRowSpacing = @"RowSpacing=""((\d))*""";
            var regexGridColumn = @"Grid.Column=""((\d))*""";
            var regexGridRow = @"Grid.Row=""((\d))*""";
            var regexIsVisible = @"IsVisible=""((\d)|(#)|(\w))*""";
            var regexText = @"Text=""((\d)|(#)|(\w)|(\s)|[,.!:=/])*""";
            var regexFontAttributes = @"FontAttributes=""(\w)*""";
            var regexFontSize = @"FontSize=""((\d)|(#)|(\w))*""";
            var regexWidthRequest = @"WidthRequest=""((\d)|(#)|(\w))*""";
            var regexHeightRequest = @"HeightRequest=""((\d)|(#)|(\w))*""";
            var regexAspect = @"Aspect=""((#)|(\w))*""";
            var regexCommandParameter = @"CommandParameter=""((\d)|(\w))*""";
            var regexIsClippedToBounds = @"IsClippedToBounds=""((#)|(\d)|(\w))*""";
            var regexHasShadow = @"HasShadow=""((\d)|(#)|(\w))*""";

            #region Search match regex by types
            // Only Image and TapGestureRecognizer have attributes that need handling before the
            // common binding rewrite.
            switch (flexElement.Type)
            {
                case "Image":
                    var imgSourceKeysMatches = GetAllMatches(flexElement.TextProperties, regexImageSource);
                    var imgSourceMatches = GetAllMatches(flexElement.TextProperties, regexSource);
                    var bindingContextMatches = GetAllMatches(flexElement.TextProperties, regexBindingContext);
                    var clipMatches = GetAllMatches(flexElement.TextProperties, regexClip);
                    if (imgSourceKeysMatches != null && imgSourceKeysMatches.Count > 0)
                    {
                        var imgKey = imgSourceKeysMatches[0].Value;
                        imgKey = imgKey.Replace(" ", "");
                        imgKey = imgKey.Replace("ConverterParameter=", "");
                        imgKey = imgKey.Replace("}", "");
                        // For example "ConverterParameter = Photo}" becomes the key "Photo",
                        // giving the sources {"Photo", "PhotoAlter"}.
                        flexElement.imageSourceStrings = new string[] { imgKey, imgKey+"Alter" };
                    }
                    if (imgSourceMatches != null && imgSourceMatches.Count > 0)
                    {
                        // The Source and BindingContext bindings are removed, so their braces and
                        // keys cannot be picked up by the general patterns below.
                        flexElement.TextProperties = flexElement.TextProperties.Replace(imgSourceMatches[0].Value, "");
                    }
                    if (bindingContextMatches != null && bindingContextMatches.Count > 0)
                    {
                        flexElement.TextProperties = flexElement.TextProperties.Replace(bindingContextMatches[0].Value, "");
                    }
                    break;
                case "TapGestureRecognizer":
                    var commandParameterMatches = GetAllMatches(flexElement.TextProperties, regexCommandParameter);
                    if (commandParameterMatches != null && commandParameterMatches.Count > 0)
                    {
                        // Strips spaces, quotes and the attribute names to leave the bare
                        // parameter key that FlexToXaml later resolves against data.
                        flexElement.commandParameter = commandParameterMatches[0].Value.Replace(" ", "").Replace("Command=", "").Replace("CommandParameter=", "").Replace("{Binding Command}", "").Replace("\"", "");
                        flexElement.TextProperties = flexElement.TextProperties.Replace(commandParameterMatches[0].Value, "");
                    }
                    break;
            }
            // Rewrites the dynamic-field binding into a short marker and removes every "}". For
            // example FontSize="{Binding Field, Converter={StaticResource DynamicField},
            // ConverterParameter=Size}" becomes FontSize="Bind#Size".
            flexElement.TextProperties = flexElement.TextProperties.Replace("{Binding Field, Converter={StaticResource DynamicField}, ConverterParameter=", "Bind#").Replace("}", "");
            // Each attribute below follows the same steps: take the first match, strip spaces, the
            // name and quotes to get the value, then remove that text from TextProperties. Only
            // the first occurrence is used as the value.
            var localMatches = GetAllMatches(flexElement.TextProperties, regexMargin);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.margin = localMatches[0].Value.Replace(" ", "").Replace("Margin=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }

            // Text values keep their spaces, unlike the other fields, and may contain letters,
            // digits, "#" and the punctuation , . ! : = /.
            localMatches = GetAllMatches(flexElement.TextProperties, regexText);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.text = localMatches[0].Value.Replace("Text=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }

            localMatches = GetAllMatches(flexElement.TextProperties, regexPadding);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.padding = localMatches[0].Value.Replace(" ", "").Replace("Padding=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }

            localMatches = GetAllMatches(flexElement.TextProperties, regexTextColor);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.textColor = localMatches[0].Value.Replace(" ", "").Replace("TextColor=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }

            localMatches = GetAllMatches(flexElement.TextProperties, regexBgColor);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.backgroundColor = localMatches[0].Value.Replace(" ", "").Replace("BackgroundColor=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }

            localMatches = GetAllMatches(flexElement.TextProperties, regexBorderRadius);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.cornerRadius = localMatches[0].Value.Replace(" ", "").Replace("CornerRadius=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }

            localMatches = GetAllMatches(flexElement.TextProperties, regexColumnSpacing);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.columnSpacing = localMatches[0].Value.Replace(" ", "").Replace("ColumnSpacing=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexRowSpacing);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.rowSpacing = localMatches[0].Value.Replace(" ", "").Replace("RowSpacing=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexGridColumn);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.gridColumn = localMatches[0].Value.Replace(" ", "").Replace("Grid.Column=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexGridRow);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.gridRow = localMatches[0].Value.Replace(" ", "").Replace("Grid.Row=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexIsVisible);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.isVisible = localMatches[0].Value.Replace(" ", "").Replace("IsVisible=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexFontAttributes);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.fontAttributes = localMatches[0].Value.Replace(" ", "").Replace("FontAttributes=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexFontSize);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.fontSize = localMatches[0].Value.Replace(" ", "").Replace("FontSize=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexWidthRequest);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.widthRequest = localMatches[0].Value.Replace(" ", "").Replace("WidthRequest=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexHeightRequest);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.heightRequest = localMatches[0].Value.Replace(" ", "").Replace("HeightRequest=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexAspect);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.aspect = localMatches[0].Value.Replace(" ", "").Replace("Aspect=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexIsClippedToBounds);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.isClippedToBounds = localMatches[0].Value.Replace(" ", "").Replace("IsClippedToBounds=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            localMatches = GetAllMatches(flexElement.TextProperties, regexHasShadow);
            if (localMatches != null && localMatches.Count > 0)
            {
                flexElement.hasShadow = localMatches[0].Value.Replace(" ", "").Replace("HasShadow=", "").Replace("\"", "");
                flexElement.TextProperties = flexElement.TextProperties.Replace(localMatches[0].Value, "");
            }
            #endregion
            return flexElement;
        }

        #endregion
        #region Additional Tools
        /// <summary>
        /// Counts a tag as self-closing when "/&gt;" appears anywhere in it once spaces are
        /// removed, so "&lt;Image /&gt;" qualifies.
        /// </summary>
        public static bool IsSingleTag(string tag)
        {
            return tag.Replace(" ", "").Contains("/>");
        }
        /// <summary>
        /// Removes all "&lt;", "/" and "&gt;" characters and keeps the text before the first space.
        /// For example "&lt;Label Text=\"a\"/&gt;" gives "Label", and "&lt;/Grid&gt;" gives "Grid".
        /// </summary>
        public static string GetTagType(string tag)
        {
            return tag.Replace("<", "").Replace("/", "").Replace(">", "").Split(' ')[0];
        }
        /// <summary>
        /// For example, "&lt;Label Text=\"Hi\" /&gt;" is trimmed to "&lt;Label Text=\"Hi\" ", then
        /// the first 6 characters ("&lt;" plus the 5-letter type) are skipped, leaving
        /// "Text=\"Hi\"".
        /// </summary>
        public static string GetTagParams(string tag)
        {
            var tParam = tag.Trim().TrimEnd('>').TrimEnd('/').Substring(GetTagType(tag).Length + 1).Trim();
            return tParam;
        }
        /// <summary>
        /// Returns the raw Grid.Column text of the first descriptor whose XamlElementID equals id,
        /// or null when none matches. FlexToXaml turns a null result into -1.
        /// </summary>
        public static string GetGridColumn(string id, List<FlexElement> flexElements)
        {
            foreach (var el in flexElements)
            {
                if (string.Compare(el.XamlElementID, id) == 0)
                {
                    return el.gridColumn;
                }
            }
            return null;
        }
        public static string GetGridRow(string id, List<FlexElement> flexElements)
        {
            foreach (var el in flexElements)
            {
                if (string.Compare(el.XamlElementID, id) == 0)
                {
                    return el.gridRow;
                }
            }
            return null;
        }
        /// <summary>
        /// Converts a definition string to a GridLength. "Auto" is compared without regard to case.
        /// A "*" anywhere makes the unit Star, and the remaining text must be a whole number;
        /// otherwise it defaults to 1. For example "*" and "1.5*" both give 1 star.
        /// </summary>
        public static GridLength GetGridLength(string sVal)
        {
            if (sVal.ToLower() == "Auto".ToLower()) return GridLength.Auto;
            GridUnitType gridUnitType;
            if (sVal.IndexOf("*") >= 0)
            {
                sVal = sVal.Replace("*", "");
                gridUnitType = GridUnitType.Star;
            }
            else
            {
                gridUnitType = GridUnitType.Absolute;
            }
            if (!int.TryParse(sVal, out var integerValue))
            {
                integerValue = 1;
            }
            return new GridLength(integerValue, gridUnitType);
        }
        /// <summary>
        /// Accepts one, two or four comma-separated numbers: uniform, horizontal and vertical, or
        /// left, top, right, bottom. Three parts or any unparseable part give false and an empty
        /// Thickness, and callers then leave the property unchanged.
        /// </summary>
        public static bool ThicknessParse(string sVal, out Thickness result)
        {
            var splittedValue = sVal.Split(',');
            switch (splittedValue.Length)
            {
                case 1:
                    if (!double.TryParse(splittedValue[0], out var uniformSize))
                    {
                        result = new Thickness();
                        return false;
                    }
                    else
                    {
                        result = new Thickness(uniformSize);
                        return true;
                    }
                case 2:
                    if (!double.TryParse(splittedValue[0], out var horizontalSize) ||
                        !double.TryParse(splittedValue[1], out var verticalSize))
                    {
                        result = new Thickness();
                        return false;
                    }
                    else
                    {
                        result = new Thickness(horizontalSize, verticalSize);
                        return true;
                    }
                case 4:
                    if (!double.TryParse(splittedValue[0], out var left) ||
                        !double.TryParse(splittedValue[1], out var top) ||
                        !double.TryParse(splittedValue[2], out var right) ||
                        !double.TryParse(splittedValue[3], out var bottom))
                    {
                        result = new Thickness();
                        return false;
                    }
                    else
                    {
                        result = new Thickness(left, top, right, bottom);
                        return true;
                    }
                default:
                    result = new Thickness();
                    return false;
            }
        }
        /// <summary>
        /// Removes every "Bind#" and returns the value of the first entry whose key matches
        /// exactly, including case. When no key matches, the key itself is returned: "Bind#Title"
        /// with no Title entry gives "Title". The cast requires the matching value to be a string.
        /// </summary>
        public static string GetValueFromData(string key, DataElement data)
        {
            key = key.Replace("Bind#", "");
            foreach (var keyval in data)
            {
                if (keyval.Key == key) return (string)keyval.Value;
            }
            return key;
        }
        /// <summary>
        /// Named sizes are case-sensitive and are measured for Span, for both spans and labels. Any
        /// other text must parse as a double. On failure the default size is returned along with
        /// false.
        /// </summary>
        public static bool ParseStringToSize(string sVal, out double result)
        {
            switch (sVal)
            {
                case "Default":
                    result = Device.GetNamedSize(NamedSize.Default, typeof(Span));
                    return true;
                case "Micro":
                    result = Device.GetNamedSize(NamedSize.Micro, typeof(Span));
                    return true;
                case "Small":
                    result = Device.GetNamedSize(NamedSize.Small, typeof(Span));
                    return true;
                case "Medium":
                    result = Device.GetNamedSize(NamedSize.Medium, typeof(Span));
                    return true;
                case "Large":
                    result = Device.GetNamedSize(NamedSize.Large, typeof(Span));
                    return true;
                case "Subtitle":
                    result = Device.GetNamedSize(NamedSize.Subtitle, typeof(Span));
                    return true;
                case "Title":
                    result = Device.GetNamedSize(NamedSize.Title, typeof(Span));
                    return true;
                case "Body":
                    result = Device.GetNamedSize(NamedSize.Body, typeof(Span));
                    return true;
                case "Caption":
                    result = Device.GetNamedSize(NamedSize.Caption, typeof(Span));
                    return true;
                case "Header":
                    result = Device.GetNamedSize(NamedSize.Header, typeof(Span));
                    return true;
                default:
                    if (double.TryParse(sVal, out double resDoub))
                    {
                        result = resDoub;
                        return true;
                    }
                    else
                    {
                        result = Device.GetNamedSize(NamedSize.Default, typeof(Span));
                        return false;
                    }
            }
        }
        /// <summary>
        /// Only the exact words "Bold" and "Italic" are recognised; any other value, including a
        /// different case, gives None.
        /// </summary>
        public static FontAttributes GetFontAttributes(string sVal)
        {
            switch (sVal)
            {
                case "Bold":
                    return FontAttributes.Bold;
                case "Italic":
                    return FontAttributes.Italic;
                default:
                    return FontAttributes.None;
            }
        }
        /// <summary>
        /// Unknown or differently cased values fall back to AspectFill, the same result as an
        /// explicit "AspectFill".
        /// </summary>
        public static Aspect GetAspect(string sVal)
        {
            switch (sVal)
            {
                case "AspectFill":
                    return Aspect.AspectFill;
                case "AspectFit":
                    return Aspect.AspectFit;
                case "Fill":
                    return Aspect.Fill;
                default:
                    return Aspect.AspectFill;
            }
        }
        /// <summary>
        /// Binds bindableProperty to path on one of two sources. With no descriptor, the source is
        /// the view itself. With a descriptor, the source is a clone that is recorded in
        /// fEBindingList so the caller can change it later.
        /// </summary>
        public static void FlexBinding(View newView, FlexElement fE, string path, BindableProperty bindableProperty, List<FlexElement> fEBindingList)
        {
            if (fE == null)
            {
                var binding = new Binding()
                {
                    Source = newView,
                    Path = path
                };
                newView.SetBinding(bindableProperty, binding);
            }
            else
            {
                // Each call stores a separate clone, so two images built from the same descriptor
                // are bound to different objects.
                var newFC = (FlexElement)fE.Clone();
                fEBindingList.Add(newFC);
                var binding = new Binding()
                {
                    Source = newFC,
                    Path = path
                };
                newView.SetBinding(bindableProperty, binding);
            }
        }
        #endregion
        #region Regex Helpers
        static Random rnd = new Random();
        /// <summary>
        /// Builds a new Regex on each call and returns null instead of an empty collection, so
        /// callers must check for null before using Count.
        /// </summary>
        public static MatchCollection GetAllMatches(string xamlStr, string pattern)
        {
            var regex = new Regex(pattern);
            var allMatches = regex.Matches(xamlStr);
            if (allMatches.Count > 0) return allMatches;
            return null;
        }
        /// <summary>
        /// Returns the text of the last match, or null when there is none.
        /// </summary>
        public static string GetLastMatch(string xamlStr, string pattern)
        {
            var regex = new Regex(pattern);
            var allMatches = regex.Matches(xamlStr);
            if (allMatches.Count > 0) return allMatches[allMatches.Count - 1].ToString();
            return null;
        }
        /// <summary>
        /// Returns the first Match, with its Index, or null. The plain tag strings passed in are
        /// used as patterns, so a "." in them matches any character.
        /// </summary>
        public static Match GetFirstMatch(string xamlStr, string pattern)
        {
            var regex = new Regex(pattern);
            var allMatches = regex.Matches(xamlStr);
            if (allMatches.Count > 0) return allMatches[0];
            return null;
        }
        #endregion
        /// <summary>
        /// Removes the first ColumnDefinitions block and then the first RowDefinitions block, each
        /// from its opening tag through the end of its closing tag. A block is removed only when
        /// both of its tags are found.
        /// </summary>
        public static string ReplaceGridDefinitions(string sXaml)
        {
            var columnDefinitionsOpenTag = @"<Grid.ColumnDefinitions>";
            var columnDefinitionsCloseTag = @"</Grid.ColumnDefinitions>";
            var rowDefinitionsOpenTag = @"<Grid.RowDefinitions>";
            var rowDefinitionsCloseTag = @"</Grid.RowDefinitions>";
            int from, to, len;

            var matchFrom = GetFirstMatch(sXaml, columnDefinitionsOpenTag);
            var matchTo = GetFirstMatch(sXaml, columnDefinitionsCloseTag);
            if (matchFrom != null && matchTo != null)
            {
                from = matchFrom.Index;
                to = matchTo.Index;
                len = matchTo.Value.Length;
                // For example, an opening tag at 4 and a 25-character closing tag at 40 remove 61
                // characters starting at index 4.
                sXaml = sXaml.Remove(from, to - from + len);
            }
            // The row tags are searched again in the shortened string, so their positions already
            // account for the removed column block.
            matchFrom = GetFirstMatch(sXaml, rowDefinitionsOpenTag);
            matchTo = GetFirstMatch(sXaml, rowDefinitionsCloseTag);
            if (matchFrom != null && matchTo != null)
            {
                from = matchFrom.Index;
                to = matchTo.Index;
                len = matchTo.Value.Length;
                sXaml = sXaml.Remove(from, to - from + len);
            }
            return sXaml;
        }
        /// <summary>
        /// Returns the width strings in order from the first ColumnDefinitions block, or an empty
        /// array when the block is absent. A matching closing tag is expected when the opening tag
        /// is present.
        /// </summary>
        public static string[] GetColumnDefinitionWidth(string sXaml)
        {
            var columnDefinitionsOpenTag = @"<Grid.ColumnDefinitions>";
            var columnDefinitionsCloseTag = @"</Grid.ColumnDefinitions>";
            // Up to 10 characters may sit between "Width=" and "/>", quotes included, so
            // "\"Auto\"" (6 characters) or "\"2*\" " qualify.
            var columnDefinitionsTags = @"<ColumnDefinition Width=(.){1,10}/>";
            var matchFrom = GetFirstMatch(sXaml, columnDefinitionsOpenTag);
            if (matchFrom == null) return (new string[0]);
            int from = matchFrom.Index;
            int to = GetFirstMatch(sXaml, columnDefinitionsCloseTag).Index;
            var allMatch = GetAllMatches(sXaml.Substring(from, to - from), columnDefinitionsTags);
            var result = new List<string>();
            foreach (Match match in allMatch)
            {
                // Both "\"/>" and "\" />" endings are stripped, so either tag style leaves a bare
                // value such as "Auto" or "2*".
                result.Add(match.Value.Replace("<ColumnDefinition Width=\"", "").Replace("\"/>", "").Replace("\" />", ""));
            }
            return result.ToArray();
        }
        /// <summary>
        /// Works the same way as GetColumnDefinitionWidth, but for RowDefinition Height values.
        /// </summary>
        public static string[] GetRowDefinitionHeight(string sXaml)
        {
            var rowDefinitionsOpenTag = @"<Grid.RowDefinitions>";
            var rowDefinitionsCloseTag = @"</Grid.RowDefinitions>";
            var rowDefinitionsTags = @"<RowDefinition Height=(.){1,10}/>";
            var matchFrom = GetFirstMatch(sXaml, rowDefinitionsOpenTag);
            if (matchFrom == null) return (new string[0]);
            int from = matchFrom.Index;
            int to = GetFirstMatch(sXaml, rowDefinitionsCloseTag).Index;
            var allMatch = GetAllMatches(sXaml.Substring(from, to - from), rowDefinitionsTags);
            var result = new List<string>();
            foreach (Match match in allMatch)
            {
                result.Add(match.Value.Replace("<RowDefinition Height=\"", "").Replace("\"/>", "").Replace("\" />", ""));
            }
            return result.ToArray();
        }
        /// <summary>
        /// Looks the key up in the cache with a linear scan and returns the cached ImageSource on
        /// an exact match. Otherwise it creates a new source, stores it under the key and returns
        /// it.
        /// </summary>
        public static ImageSource GetImageSource(string sVal, List<KeyValuePair<string, ImageSource>> imgCacher)
        {
            // With a null cache, a fresh local list is used, so the new source is not kept for
            // later calls.
            if (imgCacher == null) imgCacher = new List<KeyValuePair<string, ImageSource>>();
            foreach (var item in imgCacher) {
                if (sVal == item.Key)
                {
                    return item.Value;
                }
            }
            // The stream factory runs only when the image loads. It then blocks the calling thread
            // until CollectionTools.GetImageStream completes, limited to
            // AppConstants.BigImageMaxSize.
            var newImageSource = ImageSource.FromStream(() =>
            {
                return CollectionTools.GetImageStream(sVal, AppConstants.BigImageMaxSize).ConfigureAwait(false).GetAwaiter().GetResult();
            });
            // The source is cached before any image data is fetched, so later requests for the
            // same key reuse the same lazy source.
            imgCacher.Add(new KeyValuePair<string, ImageSource>(sVal, newImageSource));
            return newImageSource;
        }
    }

}
