// A stand-in for KSP's part modules and part loading (the game can't be had here): the attributes src/ uses, the
// PAW's fields, events and actions found on a module, interfaces the game calls, and parts built from a cfg with
// their [KSPField] values, persistent fields saved and loaded through ConfigNode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

[Flags]
public enum UI_Scene
{
    Flight = 1,
    Editor = 2,
    All = Flight | Editor,
}

// A PAW control, shown only in the scenes that its scene names.
[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
}

public class UI_Toggle : UI_Control
{
    public string disabledText = "False";
    public string enabledText = "True";
}

public class KSPActionParam
{
}

[Flags]
public enum StartState
{
    Editor = 1,
    Flying = 8,
}

public enum ModifierStagingSituation
{
    CURRENT,
}

public enum ModifierChangeWhen
{
    FIXED,
}

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}

public sealed class BaseField
{
    internal FieldInfo info;
    internal object host;

    public string name => info.Name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool isPersistant;
    public UI_Control uiControlFlight;
    public UI_Control uiControlEditor;

    public object GetValue() => info.GetValue(host);

    public void SetValue(object value) => info.SetValue(host, value);

    // The value read from a cfg or a save, in the field's own type.
    public void Read(string text)
    {
        Type type = info.FieldType;
        if (type == typeof(bool)) SetValue(bool.Parse(text.Trim()));
        else if (type == typeof(string)) SetValue(text);
        else SetValue(Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture));
    }

    public string Write() => Convert.ToString(GetValue(), CultureInfo.InvariantCulture);
}

public sealed class BaseEvent
{
    internal Action call;

    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool active;

    public void Invoke() => call();
}

public sealed class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => Find(e => e.name == name);
}

public sealed class BaseAction
{
    internal Action<KSPActionParam> call;

    public string name;
    public string guiName;

    public void Invoke(KSPActionParam parameter) => call(parameter);
}

public class PartModule : MonoBehaviour
{
    private BaseFieldList fields;
    private BaseEventList events;
    private List<BaseAction> actions;

    public Part part;

    public Vessel vessel => part != null ? part.vessel : null;

    public string moduleName => GetType().Name;

    public sealed class BaseFieldList : List<BaseField>
    {
        public BaseField this[string name] => Find(f => f.name == name);
    }

    // The PAW's parts, found on the module's attributes the first time they are asked for.
    public BaseFieldList Fields => fields ?? (fields = FindFields());
    public BaseEventList Events => events ?? (events = FindEvents());
    public List<BaseAction> Actions => actions ?? (actions = FindActions());

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual string GetInfo() => string.Empty;

    public void Load(ConfigNode node)
    {
        // Only the [KSPField] values are read here; the game's PartModule.Load also restores saved
        // events and actions and calls the module's OnLoad, which this stub does not have.
        foreach (BaseField field in Fields)
        {
            string value = node.GetValue(field.name);
            if (value != null) field.Read(value);
        }
    }

    // Keeps the persistent fields, as a save does.
    public void Save(ConfigNode node)
    {
        // Only the module name and the persistent fields are written; the game's Save also writes
        // the module's events and actions and calls its OnSave.
        node.AddValue("name", moduleName);
        foreach (BaseField field in Fields)
            if (field.isPersistant) node.AddValue(field.name, field.Write());
    }

    private BaseFieldList FindFields()
    {
        var found = new BaseFieldList();
        foreach (FieldInfo info in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            var attribute = info.GetCustomAttribute<KSPField>();
            if (attribute == null) continue;
            var control = info.GetCustomAttribute<UI_Control>();
            found.Add(new BaseField
            {
                info = info, host = this, guiName = attribute.guiName ?? info.Name, guiActive = attribute.guiActive,
                guiActiveEditor = attribute.guiActiveEditor, isPersistant = attribute.isPersistant,
                uiControlFlight = control != null && (control.scene & UI_Scene.Flight) != 0 ? control : null,
                uiControlEditor = control != null && (control.scene & UI_Scene.Editor) != 0 ? control : null,
            });
        }
        return found;
    }

    private BaseEventList FindEvents()
    {
        var found = new BaseEventList();
        foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            var attribute = method.GetCustomAttribute<KSPEvent>();
            if (attribute == null) continue;
            found.Add(new BaseEvent
            {
                name = method.Name, guiName = attribute.guiName ?? method.Name, guiActive = attribute.guiActive,
                guiActiveEditor = attribute.guiActiveEditor, active = attribute.active,
                call = (Action)Delegate.CreateDelegate(typeof(Action), this, method),
            });
        }
        return found;
    }

    private List<BaseAction> FindActions()
    {
        var found = new List<BaseAction>();
        foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            var attribute = method.GetCustomAttribute<KSPAction>();
            if (attribute == null) continue;
            found.Add(new BaseAction
            {
                name = method.Name, guiName = attribute.guiName,
                call = (Action<KSPActionParam>)Delegate.CreateDelegate(typeof(Action<KSPActionParam>), this, method),
            });
        }
        return found;
    }
}

/// <summary>
/// A node of KSP's cfg text: "key = value" lines and named child nodes in braces, with // comments.
/// </summary>
public sealed class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "")
    {
        this.name = name;
    }

    public static ConfigNode Load(string path) => Parse(File.ReadAllText(path));

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int equals = head.IndexOf('=');
                    if (equals >= 0)
                        open.Peek().AddValue(head.Substring(0, equals).Trim(), head.Substring(equals + 1).Trim());
                    else pendingName = head;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    open.Push(open.Peek().AddNode(pendingName ?? string.Empty));
                    pendingName = null;
                }
                else if (open.Count > 1) open.Pop();
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }

    public string GetValue(string key)
    {
        foreach (KeyValuePair<string, string> value in values)
            if (value.Key == key) return value.Value;
        return null;
    }

    public void AddValue(string key, string value) => values.Add(new KeyValuePair<string, string>(key, value));

    public ConfigNode GetNode(string nodeName) => nodes.Find(n => n.name == nodeName);

    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();

    public ConfigNode AddNode(string nodeName)
    {
        var node = new ConfigNode(nodeName);
        nodes.Add(node);
        return node;
    }

    public override string ToString()
    {
        var text = new StringBuilder();
        Write(text, "");
        return text.ToString();
    }

    private void Write(StringBuilder text, string indent)
    {
        text.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (KeyValuePair<string, string> value in values)
            text.Append(indent).Append('\t').Append(value.Key).Append(" = ").Append(value.Value).Append('\n');
        foreach (ConfigNode node in nodes) node.Write(text, indent + "\t");
        text.Append(indent).Append("}\n");
    }
}

public static class PartLoader
{
    /// <summary>
    /// Builds a part from its PART node: its object with a "model" child (the art is a blank placeholder: a
    /// renderer with no material and a 1 m box collider), and each MODULE with its cfg values, then the values
    /// of a saved part's module of the same name. The part is not started.
    /// </summary>
    public static Part Build(ConfigNode cfg, ConfigNode saved = null)
    {
        var root = new GameObject(cfg.GetValue("name"));
        var part = root.AddComponent<Part>();
        part.partInfo = new AvailablePart
        {
            title = cfg.GetValue("title"), cost = float.Parse(cfg.GetValue("cost") ?? "0", CultureInfo.InvariantCulture),
        };
        part.mass = float.Parse(cfg.GetValue("mass") ?? "0", CultureInfo.InvariantCulture);
        var model = new GameObject("model");
        model.transform.SetParent(root.transform, false);
        model.AddComponent<MeshRenderer>();
        model.AddComponent<BoxCollider>();
        foreach (ConfigNode moduleNode in cfg.GetNodes("MODULE"))
        {
            string moduleName = moduleNode.GetValue("name");
            Type type = FindModule(moduleName);
            if (type == null)
            {
                Debug.LogError("Cannot find a PartModule of type '" + moduleName + "'");
                continue;
            }
            var module = (PartModule)root.AddComponent(type);
            module.part = part;
            part.Modules.Add(module);
            module.Load(moduleNode);
            ConfigNode state = saved?.nodes.Find(n => n.name == "MODULE" && n.GetValue("name") == moduleName);
            if (state != null) module.Load(state);
        }
        return part;
    }

    private static Type FindModule(string moduleName)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException)
            {
                // An assembly whose types can't all be loaded holds no part module of this game.
                continue;
            }
            foreach (Type type in types)
                if (type.Name == moduleName && typeof(PartModule).IsAssignableFrom(type)) return type;
        }
        return null;
    }
}
