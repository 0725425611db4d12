/*
 * Pairs a field dictionary with a view model so a binding can run a command on a named field. The
 * command URL-decodes that field's text and passes it to the view model's ProcessResultCore. Both
 * objects are held through weak references, so this binding does not keep them alive. Once either
 * is collected, the command does nothing, and Field returns null once the dictionary is gone.
 */
using System;
using System.Collections.Generic;
using PriteTro.ViewModels;
using Xamarin.Forms;
using static PriteTro.ViewModels.ActionFormViewModel;

namespace PriteTro.ActionStuff
{
    public class CellDynamicBinding
    {
        public CellDynamicBinding(Dictionary<string, FieldsPayload> data, ActionFormViewModel viewModel)
        {
            this.viewModel = new WeakReference<ActionFormViewModel>(viewModel);
            fd = new WeakReference<Dictionary<string, FieldsPayload>>(data);
            // The command parameter is the field name. Nothing happens if a target is gone, the
            // key is missing or the value is null. A value of "a%20b" reaches the view model as "a
            // b".
            Command = new Command<string>((string sFieldName) =>
            {
                if (this.viewModel.TryGetTarget(out ActionFormViewModel vm) && vm is object &&
                    fd.TryGetTarget(out Dictionary<string, FieldsPayload> data) && data is object &&
                    data.ContainsKey(sFieldName))
                {
                    object sVal = data[sFieldName]?.Value;

                    if (sVal is object)
                    {
                        String s = sVal.ToString();
                        vm.ProcessResultCore(System.Web.HttpUtility.UrlDecode(s));
                    }
                }
            });
        }
        public Dictionary<string, FieldsPayload> Field
        {
            get
            {
                if (fd.TryGetTarget(out Dictionary<string, FieldsPayload> res))
                    return res;
                return null;
            }
            // Assignments are ignored; the dictionary comes only from the constructor.
            set { }
        }

        public override string ToString()
        {
            return "Please use DynamicField convertor to extract value.";
        }
        public Command<string> Command { get; }
        WeakReference<ActionFormViewModel> viewModel;
        WeakReference<Dictionary<string, FieldsPayload>> fd;
    }
}
