// Host example: does the host's part and no more. It opens the stand-in Mandant on a SQLite file, creates the
// named plug-in class, hands it the request from a JSON file and prints what comes back as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Sagede.ApplicationServer.OfficeLine;
using Sagede.ApplicationServer90.OfficeLine.Driver;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.RealTimeData.MacroProcess;
using Sagede.Shared.RealTimeData.Common;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly two arguments are expected, the database file and the request file; any other
        // count prints usage and exits with code 2, while a completed run returns 0.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: HostExample.exe <database.db> <request.json>");
            return 2;
        }
        // JavaScriptSerializer rejects strings longer than its default MaxJsonLength, so the limit
        // is raised to int.MaxValue for both reading the request and writing the answer.
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var request = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[1]));
        // Missing "mandant" and "user" keys fall back to 1 and the current Windows user name; a
        // mandant number outside the Int16 range makes Convert.ToInt16 throw.
        var mandant = new Mandant(args[0], Convert.ToInt16(Get(request, "mandant") ?? 1), Convert.ToString(Get(request, "user") ?? Environment.UserName));
        // The "class" key is required (the indexer throws KeyNotFoundException without it), and
        // First throws InvalidOperationException when neither assembly contains the named type.
        var type = new[] { typeof(LordeTix.Beleggenerator.BeleggeneratorMacro), typeof(LordeTix.cyvaro.SageAPI.APIDataService) }
            .Select(t => t.Assembly.GetType((string)request["class"])).First(t => t != null);
        object answer;
        // Any instance that is not a MacroProcessBase is cast to DataServiceBase, so a type of
        // neither kind ends in InvalidCastException.
        if (Activator.CreateInstance(type) is MacroProcessBase macro)
        {
            var parameters = new NamedParameters();
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, so
            // "parameters" must be an object; when it is absent, no parameters are passed.
            foreach (var pair in (Dictionary<string, object>)Get(request, "parameters") ?? new Dictionary<string, object>())
            {
                parameters.Add(new NamedParameter(pair.Key, pair.Value));
            }
            var record = ToContainer(Get(request, "record"));
            var result = macro.Run(mandant, parameters, record, out bool cancel, out string message);
            // The record is converted back only after Run, so the answer shows it as the macro
            // left it.
            answer = new { parameters = result.ToDictionary(p => p.Name, p => p.Value), cancel, message, record = FromContainer(record) };
        }
        else
        {
            var service = (DataServiceBase)Activator.CreateInstance(type);
            service.Initialize(mandant);
            // "action" is required; "Create" sends "data", "GetItem" sends "key", and any other
            // value asks for the template.
            var action = (string)request["action"];
            var result = action == "Create" ? service.Create(new DataActionRequest<DataContainer> { Data = ToContainer(Get(request, "data")) })
                : action == "GetItem" ? service.GetItem(new DataActionRequest { Key = (string)Get(request, "key") })
                : service.GetTemplate(new DataActionRequest());
            answer = new { status = result.Status.ToString(), message = result.Message, data = FromContainer(result.Data) };
        }
        Console.WriteLine(json.Serialize(answer));
        return 0;
    }

    /// <summary>
    /// Unlike the indexer, a missing key gives null here instead of throwing.
    /// </summary>
    private static object Get(Dictionary<string, object> json, string name) => json.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// JSON objects become fields, and JSON arrays, which arrive as ArrayList, become child sets
    /// built by recursion; for example {"Nr":1,"Pos":[{"A":2}]} gives field Nr = 1 and child Pos
    /// holding one container with A = 2. Input that is not an object, including null, gives an
    /// empty container.
    /// </summary>
    private static DataContainer ToContainer(object json)
    {
        var container = new DataContainer();
        foreach (var pair in json as Dictionary<string, object> ?? new Dictionary<string, object>())
        {
            if (pair.Value is ArrayList records)
            {
                var set = new DataContainerSet();
                set.AddRange(records.Cast<object>().Select(ToContainer));
                container.SetChild(pair.Key, set);
            }
            else
            {
                container[pair.Key] = pair.Value;
            }
        }
        return container;
    }

    /// <summary>
    /// Fields are copied as they are, and each child set becomes a list of dictionaries built by
    /// recursion. A null container gives null, and a child whose value is null gives a null entry.
    /// </summary>
    private static Dictionary<string, object> FromContainer(IDataContainerElement container)
    {
        if (container == null) return null;
        var json = new Dictionary<string, object>(container.Values);
        foreach (var child in container.Children)
        {
            json[child.Key] = ((IEnumerable)child.Value)?.Cast<IDataContainerElement>().Select(FromContainer).ToList();
        }
        return json;
    }
}
