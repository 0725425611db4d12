/*
 * Defines the stored shape of a data-feed entry: a SQLite row keyed by ID, indexed by ParentId so
 * a folder's children can be looked up, with its kind and flags. Data is marked Ignore, so it is
 * never stored.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace PriteTro.Models
{
    public enum ItemType { None, Welcome, Command, Collection, DetailPage, ActionForm, WebPage, Document }

    /// <summary>
    /// Values are powers of two, so they combine, e.g. Menu | Favorite = 24.
    /// </summary>
    [Flags]
    public enum ItemFlags { None = 0, TileView = 1, Offline = 2, Hidden = 4, Menu = 8, Favorite = 16 }

    // A data-feed entry: folder, document, welcome page, web page, collection, action form or command.
    public class Item
    {
        [PrimaryKey]
        public string ID { get; set; }
        [Indexed]
        public string ParentId { get; set; }
        public bool IsLeaf { get; set; }
        public DateTime? Modified { get; set; }
        public string Text { get; set; }
        public string LogoID { get; set; }
        public string RURL { get; set; }
        public string Description { get; set; }
        public bool ForFlexCollectionPage { get; set; }
        public ItemType Type { get; set; }
        public ItemFlags Flags { get; set; }
        [Ignore]
        public List<string> Data { get; set; }
    }
}
