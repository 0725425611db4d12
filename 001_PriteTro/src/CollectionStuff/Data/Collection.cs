/*
 * Models a tabular collection made of column definitions and rows of text values, plus the filter
 * and binding objects built on top of them. Each row is a DataElement, a list of key/value pairs
 * whose values are BrandedValue strings tagged with the .NET type they were converted from. Rows
 * hold a reference to the collection's single column list rather than a copy, so column changes
 * are seen by every row. CellDynamicBinding wraps a row for UI binding and sends its commands,
 * along with the row, to CollectionTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriteTro.Services;
using Xamarin.Forms;

namespace PriteTro.CollectionStuff.Data
{
    public class Collection
    {
        public enum CollectionType
        {
            String,
            Int,
            Float,
            Boolean,
            Date,
            Image,
            Select,
            Button,
            List,
            HTML,
            Multi,
        }

        /// <summary>
        /// Every value is kept as text together with the Type it came from, so rows can be searched
        /// and displayed as strings while still recording the original kind of data.
        /// </summary>
        public struct BrandedValue
        {
            public String Value;
            public Type Type;

            public BrandedValue(string value)
            {
                Value = value;
                Type = typeof(string);
            }

            public BrandedValue(string value, Type type)
            {
                Value = value;
                Type = type;
            }

            public static implicit operator BrandedValue(string value)
            {
                return new BrandedValue(value);
            }

            /// <summary>
            /// The int, double, bool and DateTime conversions use ToString with the current
            /// culture, so a double 1.5 may be stored as "1,5" under a culture that uses a comma
            /// decimal separator.
            /// </summary>
            public static implicit operator BrandedValue(int value)
            {
                return new BrandedValue(value.ToString(), typeof(int));
            }

            public static implicit operator BrandedValue(double value)
            {
                return new BrandedValue(value.ToString(), typeof(double));
            }

            public static implicit operator BrandedValue(bool value)
            {
                return new BrandedValue(value.ToString(), typeof(bool));
            }

            public static implicit operator BrandedValue(DateTime value)
            {
                return new BrandedValue(value.ToString(), typeof(DateTime));
            }

            /// <summary>
            /// Converting back to string keeps only the text and drops the Type tag.
            /// </summary>
            public static implicit operator string(BrandedValue bv)
            {
                return bv.Value;
            }

            public override string ToString()
            {
                return Value;
            }
        }

        public class CollectionColumn
        {
            public String Id;
            public String Title;
            public CollectionType Type;
            public Boolean Editable;
            public String Command;

            public LayoutAlignment Alignment = LayoutAlignment.End;
            public string Width;
            public string[] Residence;
            public string Class;
            public List<KeyValuePair<string, string>> Entries;
            public string TabId;
            public string CurrentValue;
        }

        /// <summary>
        /// Pairs stay in insertion order and lookups scan them linearly, so if a key appears twice
        /// the first pair wins.
        /// </summary>
        public class DataElement : List<KeyValuePair<string, BrandedValue>>
        {
            public List<CollectionColumn> CollectionColumns { get; }
            public Collection Collection { get; }

            public DataElement(Collection Collection)
            {
                // Stores the collection's own column list instead of a copy, so columns added to
                // the collection later are visible here too.
                CollectionColumns = Collection.columns;
                this.Collection = Collection;
            }

            public String GetValue(string PropertyName)
            {
                return GetBrandedValue(PropertyName).Value;
            }

            /// <summary>
            /// When no key matches, Find returns a default pair, so the result has a null Value and
            /// a null Type, and GetValue returns null instead of throwing.
            /// </summary>
            public BrandedValue GetBrandedValue(string PropertyName)
            {
                return Find(v => v.Key == PropertyName).Value;
            }

            public bool HasText(String text)
            {
                // A null search text counts as a match for every row.
                if (text == null)
                    return true;

                text = text.ToLower();
                // Case-insensitive substring search over all non-null values, so "ab" matches
                // "xABy". A hit is recognised by the found pair having a non-null key, because the
                // default pair Find returns on no match has a null key.
                return Find(v => ((String)v.Value != null) && (v.Value.Value).ToLower().Contains(text)).Key != default(KeyValuePair<string, BrandedValue>).Key;
            }

            public override string ToString()
            {
                return "[DynamicObject instance. Use 'DynamicField' converter to extract value.]";
            }
        }

        public class CellDynamicBinding
        {
            public CellDynamicBinding(DataElement data)
            {
                Field = data;
                // The command parameter names a field, and that field's value in this row becomes
                // the command text passed on with the row. Logging is skipped when Logger.Get is
                // null.
                Command = new Command<string>((sField) =>
                {
                    Logger.Get?.WriteLine($"Executing command from collection field '{sField}'");
                    CollectionTools.ProcessCommand(data.GetValue(sField), data);
                });

                Window = new Command<string>((sWindow) =>
                {
                    // Turns the window name into an "@OPENCARD=" command, so opening a card goes
                    // through the same command processing as other commands.
                    CollectionTools.ProcessCommand($"@OPENCARD={sWindow}", data);
                });

                // Passes the raw parameter object straight through, together with the row.
                CommandSender = new Command<object>((obj) =>
                {
                    CollectionTools.ProcessCommandSender(obj, data);
                });
            }

            public DataElement Field { get; private set; }
            public Command<string> Command { get; }
            public Command<string> Window { get; }
            public Command<object> CommandSender { get; }

            public override string ToString()
            {
                return Field?.ToString();
            }
        }

        public Boolean IsOffline { get; private set; }
        public String ID { get; private set; }
        public String Title { get; set; }
        public String ListXamlTemplate { get; set; }
        public List<KeyValuePair<string, string>> CardXamlTemplates { get; set; }

        public class DataFilter
        {
            public string ID { get; set; }
            public CollectionType Type { get; set; }
            public string Key { get; set; }
            public StackLayout View { get; set; }
            public List<DataFilterEntries> ListValue { get; set; }
            public List<DataFilterEntries> ListEntries { get; set; }
            /// <summary>
            /// Both lists start out empty rather than null, so callers can add entries right away.
            /// </summary>
            public DataFilter()
            {
                ListEntries = new List<DataFilterEntries>();
                ListValue = new List<DataFilterEntries>();
            }
        }

        public class DataFilterEntries
        {
            public string Value { get; set; }
            public string Key { get; set; }
            public Element elem { get; set; }
            public Element active { get; set; }
        }
        public List<CollectionColumn> Columns
        {
            get { return columns; }
            // Only assigning null does anything, and it clears the existing list. Any other value
            // is ignored, so the list instance is never replaced and rows that share it stay in
            // sync.
            set
            {
                if (value == null)
                    columns.Clear();
            }
        }

        private readonly List<CollectionColumn> columns = new List<CollectionColumn>();
        public List<DataElement> Data { get; } = new List<DataElement>();

        /// <summary>
        /// Columns and Data start out empty. ID and IsOffline can only be set here because their
        /// setters are private.
        /// </summary>
        public Collection(String id, bool isOffline)
        {
            ID = id;
            IsOffline = isOffline;
        }
    }
}
