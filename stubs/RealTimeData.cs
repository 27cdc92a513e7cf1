// Stand-in for the host (not the real SDK): named parameters, data containers, data services and workflow macros.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.ApplicationServer90.OfficeLine.Driver;
using Sagede.OfficeLine.Shared.RealTimeData;

namespace Sagede.Shared.RealTimeData.Common.Enumerations
{
    public enum DataTypeSimple { String, Text, Int, Integer, Float, Boolean, Date, Datetime }
}

namespace Sagede.Shared.RealTimeData
{
    /// <summary>The report side's names of the parameter types.</summary>
    public static class Enumerations
    {
        public enum DataTypeSimple { String, Text, Int, Integer, Float, Boolean, Date, Datetime }
    }
}

namespace Sagede.Shared.RealTimeData.Common
{
    public class NamedParameter
    {
        public NamedParameter() { }

        public NamedParameter(string name, object value) : this(name, value, null, false) { }

        public NamedParameter(string name, object value, Enum dataType, bool isValueList)
        {
            Name = name;
            Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            DataType = dataType;
            IsValueList = isValueList;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>One of the two DataTypeSimple enumerations.</summary>
        public Enum DataType { get; set; }
        /// <summary>The value is a list whose items are separated by ';'.</summary>
        public bool IsValueList { get; set; }
    }

    public class NamedParameters : List<NamedParameter>
    {
        public NamedParameter TryGetItem(string name) => this.FirstOrDefault(p => p.Name == name);

        public void SetParameter(string name, string value)
        {
            var parameter = TryGetItem(name);
            if (parameter == null) Add(new NamedParameter(name, value));
            else parameter.Value = value;
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value) => Value = value;
        public T Value { get; }
    }
}

namespace Sagede.Core.Data
{
    /// <summary>What a record holds: its named values and its named child sets.</summary>
    public interface IDataContainerElement
    {
        IDictionary<string, object> Values { get; }
        IDictionary<string, object> Children { get; }
    }

    public enum DataContainerState { Unchanged, New, Modified, Deleted }

    /// <summary>A record. One made from another element is a view on the same values and child sets.</summary>
    public class DataContainer : IDataContainerElement
    {
        public DataContainer()
        {
            Values = new Dictionary<string, object>();
            Children = new Dictionary<string, object>();
        }

        public DataContainer(IDataContainerElement element)
        {
            Values = element.Values;
            Children = element.Children;
        }

        public IDictionary<string, object> Values { get; }
        public IDictionary<string, object> Children { get; }

        public object this[string name]
        {
            get => Values.TryGetValue(name, out var value) ? value : null;
            set => Values[name] = value;
        }

        public T GetValue<T>(string name)
        {
            var value = this[name];
            if (value == null || value == DBNull.Value) return default;
            if (value is T typed) return typed;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>A set of plain records is turned into T's items once, and that set is kept.</summary>
        public T GetChild<T>(string name) where T : class
        {
            if (!Children.TryGetValue(name, out var child) || child == null) return null;
            if (child is T typed) return typed;
            var set = (IList)Activator.CreateInstance(typeof(T));
            var itemType = typeof(T).GetGenericArguments()[0];
            foreach (IDataContainerElement record in (IEnumerable)child)
            {
                set.Add(Activator.CreateInstance(itemType, record));
            }
            Children[name] = set;
            return (T)set;
        }

        public void SetChild(string name, object set) => Children[name] = set;

        public DataContainerState State { get; set; }

        public string VersionStamp
        {
            get => GetValue<string>("VersionStamp");
            set => this["VersionStamp"] = value;
        }

        public string KeyValue
        {
            get => GetValue<string>("KeyValue");
            set => this["KeyValue"] = value;
        }
    }

    public class DataContainerSet : List<DataContainer> { }

    public class DataContainerSet<T> : List<T> where T : DataContainer { }

    public abstract class DataObjectBase { }

    public class DataStructure : DataObjectBase
    {
        public DataFields Fields { get; } = new DataFields();
        public string PrimaryKeyField1 { get; set; }
    }

    public class DataFields : Dictionary<string, Type>
    {
        public object TryGetItem(string name) => TryGetValue(name, out var type) ? type : null;
    }
}

namespace Sagede.ApplicationServer90.OfficeLine.Driver
{
    public class DataActionRequest
    {
        /// <summary>The item's key; a compound key's values are joined with '|'.</summary>
        public string Key { get; set; }
    }

    public class DataActionRequest<T> : DataActionRequest
    {
        public T Data { get; set; }
    }

    public enum DataActionStatus { Succeeded, ServerError, NotFound, ValidationFailed }

    public class DataActionResult
    {
        public DataActionStatus Status { get; protected set; }
        public string Message { get; protected set; }

        public static DataActionResult<DataContainer> Succeeded(DataContainer data) => new DataActionResult<DataContainer>(DataActionStatus.Succeeded, null, data);
        public static DataActionResult<DataContainer> ServerError(Exception ex) => new DataActionResult<DataContainer>(DataActionStatus.ServerError, ex.Message, null);
        public static DataActionResult<DataContainer> ServerError(string message) => new DataActionResult<DataContainer>(DataActionStatus.ServerError, message, null);
        public static DataActionResult<DataContainer> NotFound() => new DataActionResult<DataContainer>(DataActionStatus.NotFound, null, null);
        public static DataActionResult<DataContainer> ValidationFailed(string message, string field, string value)
            => new DataActionResult<DataContainer>(DataActionStatus.ValidationFailed, $"{field}: {message}", null);
    }

    public class DataActionResult<T> : DataActionResult
    {
        public DataActionResult(DataActionStatus status, string message, T data)
        {
            Status = status;
            Message = message;
            Data = data;
        }

        public T Data { get; }
    }
}

namespace Sagede.OfficeLine.Shared.RealTimeData
{
    public class DataServiceExecuteRequest { }

    public class DataServiceExecuteResponse { }
}

namespace Sagede.ApplicationServer.OfficeLine
{
    public class ServiceContext
    {
        // The context of the request being served: each thread sees the service it initialized.
        [ThreadStatic] private static ServiceContext current;
        public static ServiceContext Current { get => current; set => current = value; }
        public Mandant Mandant { get; set; }
    }

    /// <summary>A data service of the application server; the host calls Initialize, then an action.</summary>
    public abstract class DataServiceBase
    {
        public Mandant Mandant { get; private set; }
        public ProcessContext Context { get; private set; }

        public void Initialize(Mandant mandant)
        {
            Mandant = mandant;
            Context = new ProcessContext();
            ServiceContext.Current = new ServiceContext { Mandant = mandant };
        }

        protected string[] DecodeKeys(string key) => (key ?? string.Empty).Split('|');

        public virtual void PrepareMetadata(DataObjectBase rawMetadata) { }
        public abstract DataActionResult<DataContainer> GetTemplate(DataActionRequest request);
        public abstract DataActionResult<DataContainer> GetItem(DataActionRequest request);
        public abstract DataActionResult<DataContainerSet> GetList(DataActionRequest request);
        public abstract DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request);
        public abstract DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request);
        public abstract DataActionResult Delete(DataActionRequest request);
        public abstract DataServiceExecuteResponse Execute(DataServiceExecuteRequest request);
    }
}

namespace Sagede.OfficeLine.Shared.RealTimeData.MacroProcess
{
    using Sagede.Shared.RealTimeData.Common;

    /// <summary>A workflow macro; the host runs it through Run.</summary>
    public abstract class MacroProcessBase
    {
        protected abstract string Name { get; }
        protected Mandant Mandant { get; private set; }
        protected ProcessContext Context { get; private set; }
        /// <summary>The record the macro runs on.</summary>
        protected DataContainer NewRecord { get; private set; }

        protected abstract void Prepare();
        protected abstract NamedParameters Execute(NamedParameters parameters, ref bool cancel, ref string cancelMessage);

        public NamedParameters Run(Mandant mandant, NamedParameters parameters, DataContainer newRecord, out bool cancel, out string cancelMessage)
        {
            Mandant = mandant;
            Context = new ProcessContext();
            NewRecord = newRecord;
            cancel = false;
            cancelMessage = string.Empty;
            Prepare();
            return Execute(parameters, ref cancel, ref cancelMessage);
        }
    }
}
