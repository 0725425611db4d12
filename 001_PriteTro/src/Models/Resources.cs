/*
 * Puts resources behind one interface with two stored forms: DbResource carries its bytes in the
 * row, and FSResource carries a file path. Callers tell them apart by type, as
 * Tools.FillHtmlWithPictures does when it builds either a file URI or a data URI.
 */
using System;
using SQLite;

namespace PriteTro.Models
{
    /// <summary>
    /// Bit flags, so Corporeal | Inline = 3 is a valid combination.
    /// </summary>
    [Flags]
    public enum ResourceFlags { None = 0, Corporeal = 1, Inline = 2 }

    public interface IResource
    {
        string ID { get; set; }
        string Name { get; set; }
        string Reference { get; set; } // comma-separated item ids (or blob codes)
        ResourceFlags Flags { get; set; }
        string Mime { get; set; }
        string Type { get; set; } // ".ext"
    }

    // A resource kept in the database.
    public class DbResource : IResource
    {
        [PrimaryKey]
        public string ID { get; set; }
        public string Name { get; set; }
        public string Reference { get; set; }
        public ResourceFlags Flags { get; set; }
        public string Mime { get; set; }
        public string Type { get; set; }
        public byte[] Data { get; set; }
    }

    // A resource kept as a file under Storage.BaseFolder/WTXBlobz.
    public class FSResource : IResource
    {
        [PrimaryKey]
        public string ID { get; set; }
        public string Name { get; set; }
        public string Reference { get; set; }
        public ResourceFlags Flags { get; set; }
        public string Mime { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
    }
}
