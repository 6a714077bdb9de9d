using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Text.Json;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;

namespace SAPMassUploader
{
    public partial class MainForm
    {
        private static string GetElementValueForRecording(dynamic child)
        {
            if (child == null) return "";
            try
            {
                string type = null;
                try { type = (child.Type ?? "").ToString().ToLowerInvariant(); } catch { }
                if (!string.IsNullOrEmpty(type))
                {
                    if (type.Contains("guitextfield") || type.Contains("guictextfield") || type.Contains("guipasswordfield"))
                    {
                        try
                        {
                            dynamic text = child.Text;
                            return text != null ? text.ToString() : "";
                        }
                        catch { }
                        return TryGetProperty(child, "Text")?.ToString() ?? "";
                    }
                    if (type.Contains("guicombobox"))
                    {
                        try
                        {
                            dynamic key = child.Key;
                            if (key != null && !string.IsNullOrEmpty(key.ToString())) return key.ToString();
                        }
                        catch { }
                        try
                        {
                            dynamic val = child.Value;
                            if (val != null) return val.ToString();
                        }
                        catch { }
                        return TryGetProperty(child, "Key")?.ToString()
                            ?? TryGetProperty(child, "Value")?.ToString()
                            ?? "";
                    }
                    if (type.Contains("guicheckbox") || type.Contains("guiradiobutton"))
                    {
                        try
                        {
                            bool selected = child.Selected;
                            return selected ? "true" : "false";
                        }
                        catch { }
                        object sobj = TryGetProperty(child, "Selected");
                        bool sb = sobj is bool && (bool)sobj;
                        return sb ? "true" : "false";
                    }
                }
                try
                {
                    dynamic text = child.Text;
                    if (text != null && !string.IsNullOrEmpty(text.ToString())) return text.ToString();
                }
                catch { }
                try
                {
                    dynamic key = child.SelectedKey;
                    if (key != null && !string.IsNullOrEmpty(key.ToString())) return key.ToString();
                }
                catch { }
                try
                {
                    dynamic val = child.Value;
                    if (val != null && !string.IsNullOrEmpty(val.ToString())) return val.ToString();
                }
                catch { }
                try
                {
                    bool selected = child.Selected;
                    return selected ? "true" : "false";
                }
                catch { }
                return TryGetProperty(child, "Text")?.ToString()
                    ?? TryGetProperty(child, "SelectedKey")?.ToString()
                    ?? TryGetProperty(child, "Value")?.ToString()
                    ?? "";
            }
            catch { }
            return "";
        }
    }
}
