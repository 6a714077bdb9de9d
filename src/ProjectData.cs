/*
 * Holds a project's settings as plain settable properties: two paths, a string mapping, a script
 * type, actions, and a table kept as column names plus rows of strings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http.Headers;
using Microsoft.CSharp.RuntimeBinder;

namespace SAPMassUploader
{
    public class ProjectData
    {
        public string Format { get; set; } = "SAPMassUploader/1.0";
        public string VBSPath { get; set; }
        public string ExcelPath { get; set; }
        public Dictionary<string, string> Mapping { get; set; }
        public string ScriptType { get; set; }
        public List<VBSAction> Actions { get; set; }
        public List<string> DataTableColumns { get; set; }
        /// <summary>
        /// Each inner list is one row; nothing here keeps its length matched to DataTableColumns.
        /// </summary>
        public List<List<string>> DataTableRows { get; set; }
    }
}
