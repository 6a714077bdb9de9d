// Stand-in for SAP GUI for Windows with GUI Scripting, which this machine lacks: a plain in-memory model
// of the scripting objects the program calls (application, connections, sessions, windows, fields, the
// command field and the status bar). Its behaviour is plain but computed from what a script does:
// "/n<code>" + Enter opens a transaction, fields under wnd[0]/usr keep what is written, Save answers in
// the status bar (E when a written field is empty, else S with a counted document number), F3 goes back.
// Register(...) builds one and puts it into the AppDomain under "SAPGUI", where the program looks when
// SAP GUI can't be found through COM. Collections can be called like COM collections: conn.Children(0).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace SapGuiStandIn
{
    public static class SapGui
    {
        /// <summary>One connection per system/client/user; one session per entry.</summary>
        public static GuiApplication Register(params (string System, string Client, string User)[] sessions)
        {
            var app = new GuiApplication();
            foreach (var group in sessions.GroupBy(s => s))
            {
                var connection = new GuiConnection(app, app.Children.Count, group.Key.System);
                foreach (var _ in group)
                    connection.Children.Add(new GuiSession(connection, connection.Children.Count, group.Key.System, group.Key.Client, group.Key.User));
                app.Children.Add(connection);
            }
            AppDomain.CurrentDomain.SetData("SAPGUI", new SapGuiRot(app));
            return app;
        }
    }

    /// <summary>The object SAP GUI puts into the running-object table.</summary>
    public class SapGuiRot
    {
        private readonly GuiApplication _app;
        internal SapGuiRot(GuiApplication app) { _app = app; }
        public GuiApplication GetScriptingEngine => _app;
    }

    /// <summary>A scripting object; a property holding a collection can also be called with an index.</summary>
    public abstract class GuiComponent : DynamicObject
    {
        public string Id { get; protected set; }
        public string Type { get; protected set; }
        public string Name { get; protected set; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var property = GetType().GetProperty(binder.Name);
            if (property?.GetValue(this) is GuiCollection collection && args.Length == 1)
            {
                result = collection.Item(Convert.ToInt32(args[0]));
                return true;
            }
            result = null;
            return false;
        }
    }

    public class GuiCollection : DynamicObject, IEnumerable
    {
        private readonly List<object> _items = new List<object>();
        internal void Add(object item) => _items.Add(item);
        public int Count => _items.Count;
        public object Item(int index) => index >= 0 && index < _items.Count ? _items[index] : throw new ArgumentException("The enumerator of the collection cannot find an element with the specified index.");
        public object ElementAt(int index) => Item(index);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        public override bool TryInvoke(InvokeBinder binder, object[] args, out object result)
        {
            result = Item(Convert.ToInt32(args[0]));
            return true;
        }
    }

    public class GuiApplication : GuiComponent
    {
        internal GuiApplication() { Id = "/app"; Type = "GuiApplication"; }
        public GuiCollection Children { get; } = new GuiCollection();
        public GuiCollection Connections => Children;
    }

    public class GuiConnection : GuiComponent
    {
        internal GuiConnection(GuiApplication app, int index, string system)
        {
            Id = app.Id + "/con[" + index + "]";
            Type = "GuiConnection";
            Name = system;
            Description = system;
        }

        public string Description { get; }
        public GuiCollection Children { get; } = new GuiCollection();
        public GuiCollection Sessions => Children;
    }

    public class GuiSessionInfo
    {
        public string SystemName { get; internal set; }
        public string Client { get; internal set; }
        public string User { get; internal set; }
        /// <summary>
        /// Fixed at EN whatever the logon; SAP GUI reports the language the session is logged on
        /// in.
        /// </summary>
        public string Language { get; internal set; } = "EN";
        public string Transaction { get; internal set; } = "SESSION_MANAGER";
        public string Program { get; internal set; } = "SAPLSMTR_NAVIGATION";
        public int ScreenNumber { get; internal set; } = 100;
    }

    public class GuiSession : GuiComponent
    {
        private readonly GuiMainWindow _window;
        private readonly Dictionary<string, GuiField> _fields = new Dictionary<string, GuiField>(StringComparer.OrdinalIgnoreCase);
        private static long _lastDocument = 4500000000;

        internal GuiSession(GuiConnection connection, int index, string system, string client, string user)
        {
            Id = connection.Id + "/ses[" + index + "]";
            Type = "GuiSession";
            Info = new GuiSessionInfo { SystemName = system, Client = client, User = user };
            _window = new GuiMainWindow(this);
            Children.Add(_window);
        }

        public GuiSessionInfo Info { get; }
        /// <summary>
        /// Always false; SAP GUI reports true while the session waits for the server.
        /// </summary>
        public bool Busy => false;
        public GuiCollection Children { get; } = new GuiCollection();
        public GuiMainWindow ActiveWindow => _window;
        public int DocumentsSaved { get; private set; }

        public object findById(string id) => FindById(id);

        /// <summary>
        /// SAP GUI's FindById also takes an optional second argument that makes it return nothing
        /// for an unknown id; here there is no such argument, and an id matched by none of the
        /// cases below throws.
        /// </summary>
        public object FindById(string id)
        {
            string path = id ?? "";
            int ses = path.IndexOf("/ses[", StringComparison.OrdinalIgnoreCase);
            if (path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase) && ses > 0)
                path = path.Substring(path.IndexOf('/', ses + 1) + 1);
            if (path.Equals("wnd[0]", StringComparison.OrdinalIgnoreCase)) return _window;
            if (path.Equals("wnd[0]/sbar", StringComparison.OrdinalIgnoreCase)) return _window.StatusBar;
            if (path.Equals("wnd[0]/tbar[0]/okcd", StringComparison.OrdinalIgnoreCase)) return _window.CommandField;
            if (path.StartsWith("wnd[0]/tbar[0]/btn[", StringComparison.OrdinalIgnoreCase) && path.EndsWith("]")
                && int.TryParse(path.Substring(19, path.Length - 20), out int key))
                return new GuiButton(path, () => _window.SendVKey(key));
            // Screen fields: any ASCII id directly under wnd[0]/usr (screens have no subscreens here) while a transaction is open.
            if (path.StartsWith("wnd[0]/usr/", StringComparison.OrdinalIgnoreCase) && path.Length > 11 && path.IndexOf('/', 11) < 0 && path.All(c => c < 128)
                && Info.Transaction != "SESSION_MANAGER")
            {
                if (!_fields.TryGetValue(path, out GuiField field))
                    _fields[path] = field = new GuiField(path);
                return field;
            }
            throw new ArgumentException("The control could not be found by id.");
        }

        public void StartTransaction(string transaction)
        {
            _fields.Clear();
            Info.Transaction = (transaction ?? "").Trim().ToUpperInvariant();
            if (Info.Transaction.Length == 0) Info.Transaction = "SESSION_MANAGER";
            Info.Program = Info.Transaction == "SESSION_MANAGER" ? "SAPLSMTR_NAVIGATION" : "SAPM" + Info.Transaction;
            Info.ScreenNumber = Info.Transaction == "SESSION_MANAGER" ? 100 : 1000;
            _window.Text = Info.Transaction == "SESSION_MANAGER" ? "SAP Easy Access" : "Transaction " + Info.Transaction;
            _window.StatusBar.Set("", "");
        }

        /// <summary>Enter, Save (11) and Back (3) as the transaction's screens answer them.</summary>
        internal void HandleKey(int key)
        {
            string command = (_window.CommandField.Text ?? "").Trim();
            _window.CommandField.Text = "";
            if (key == 0 && command.Length > 0)
            {
                StartTransaction(command.StartsWith("/n", StringComparison.OrdinalIgnoreCase) ? command.Substring(2) : command);
                return;
            }
            if (key == 3)
            {
                StartTransaction("");
                return;
            }
            if (key == 11 && Info.Transaction != "SESSION_MANAGER")
            {
                var empty = _fields.Values.FirstOrDefault(f => f.Written && f.IsTextField && string.IsNullOrWhiteSpace(f.Text));
                if (empty != null)
                {
                    _window.StatusBar.Set("Fill in all required entry fields (" + empty.Name + ")", "E");
                    return;
                }
                DocumentsSaved++;
                _window.StatusBar.Set("Document " + (++_lastDocument) + " has been saved", "S");
                foreach (var f in _fields.Values) f.Written = false;
            }
        }
    }

    public class GuiMainWindow : GuiComponent
    {
        private readonly GuiSession _session;

        internal GuiMainWindow(GuiSession session)
        {
            _session = session;
            Id = session.Id + "/wnd[0]";
            Type = "GuiMainWindow";
            Text = "SAP Easy Access";
            CommandField = new GuiField("wnd[0]/tbar[0]/okcd", "GuiOkCodeField");
        }

        public string Text { get; internal set; }
        public bool IsMaximized { get; private set; }
        public GuiStatusbar StatusBar { get; } = new GuiStatusbar();
        internal GuiField CommandField { get; }

        /// <summary>
        /// Only sets a flag; no window exists to resize.
        /// </summary>
        public void Maximize() => IsMaximized = true;
        /// <summary>
        /// Empty here, as are setFocus and the field's focus methods; SAP GUI moves the cursor to
        /// the control.
        /// </summary>
        public void SetFocus() { }
        public void setFocus() { }
        public void SendVKey(int vKey) => _session.HandleKey(vKey);
        public void sendVKey(int vKey) => SendVKey(vKey);
    }

    public class GuiStatusbar : GuiComponent
    {
        /// <summary>
        /// Unlike SAP GUI, whose ids are full paths from /app, the status bar and the screen fields
        /// keep ids relative to the session.
        /// </summary>
        internal GuiStatusbar() { Id = "wnd[0]/sbar"; Type = "GuiStatusbar"; }
        public string Text { get; private set; } = "";
        public string MessageText => Text;
        public string MessageType { get; private set; } = "";
        internal void Set(string text, string type) { Text = text; MessageType = type; }
    }

    public class GuiField : GuiComponent
    {
        private static readonly (string Prefix, string Type)[] Prefixes =
            { ("ctxt", "GuiCTextField"), ("txt", "GuiTextField"), ("cmb", "GuiComboBox"), ("chk", "GuiCheckBox"), ("rad", "GuiRadioButton"), ("btn", "GuiButton") };
        private string _text = "";

        internal GuiField(string id, string type = null)
        {
            Id = id;
            string last = id.Substring(id.LastIndexOf('/') + 1);
            var prefix = Prefixes.FirstOrDefault(p => last.StartsWith(p.Prefix, StringComparison.OrdinalIgnoreCase));
            Type = type ?? prefix.Type ?? "GuiSimpleContainer";
            Name = prefix.Prefix == null ? last : last.Substring(prefix.Prefix.Length);
        }

        internal bool Written;
        internal bool IsTextField => Type == "GuiCTextField" || Type == "GuiTextField" || Type == "GuiComboBox";

        public string Text { get => _text; set { _text = value ?? ""; Written = true; } }
        public string Key { get => _text; set => Text = value; }
        public bool Selected { get; set; }
        public int CaretPosition { get; set; }
        public void SetFocus() { }
        public void setFocus() { }
        /// <summary>
        /// Does nothing, also for ids with the btn prefix; in SAP GUI, Press triggers the button's
        /// function.
        /// </summary>
        public void Press() { }
    }

    public class GuiButton : GuiComponent
    {
        private readonly Action _press;
        internal GuiButton(string id, Action press) { Id = id; Type = "GuiButton"; _press = press; }
        public void Press() => _press();
        public void press() => Press();
    }
}
