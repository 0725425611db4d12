// Declared only because PortholePage.xaml.cs names it in a `using static` line; nothing from it is used.
namespace PriteTro.Controls.Agenda
{
    /// <summary>
    /// The using static line needs a type with this name and namespace to compile.
    /// </summary>
    internal static class AgendaMonthDayControl { }
}
