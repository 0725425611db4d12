namespace PriteTro
{
    // Page kinds; the names are also the CSS section tags /*[PriteTro_<name>]*/ of the server style sheet.
    public enum Pages { Global, Welcome, About, Items, ItemDetail, Porthole, Collection, CollectionDetail, ActionForm, DialogFilter, Timetracker }
}
