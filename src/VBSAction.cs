using System;
using System.Web.Script.Serialization;

namespace SAPMassUploader
{
    /// <summary>
    /// Одно действие сценария: шаг SAP GUI Scripting (ScriptType "GUI") или поле batch input (ScriptType "TRANSACTION").
    /// </summary>
    public class VBSAction
    {
        public string Type { get; set; }
        public string ElementId { get; set; }
        public string Value { get; set; }
        public bool Enabled { get; set; } = true;
        public bool UseDefault { get; set; }
        public string ExcelColumn { get; set; }
        /// <summary>Имя свойства (set_property) или метода (invoke_method).</summary>
        public string PropertyName { get; set; }
        public string ScriptType { get; set; } = "GUI";
        /// <summary>Batch input: код транзакции записи.</summary>
        public string Program { get; set; }
        public string Dynpro { get; set; }
        public string FieldName { get; set; }
        /// <summary>Batch input: порядковый номер экрана в записи (с 1).</summary>
        public int ScreenNumber { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>Кэш нормализованного ElementId на время прогона (не сохраняется в проект).</summary>
        [ScriptIgnore]
        public string NormalizedElementId { get; set; }
    }
}
