/*
 * Declares a client for the Dynamics CRM 2011 Organization service as a WCF contract and data
 * contracts, plus a client that runs each blocking channel call on a pool thread and reports the
 * outcome as an event. A call to RetrieveMultipleAsync, DeleteAsync or ExecuteAsync goes through
 * Call, which captures the caller's SynchronizationContext before queuing the work. Every result
 * or exception is then posted back to that context, where the matching Completed event is raised.
 * The event field is read only when the completion runs, so a handler attached right after the
 * call starts still gets it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

// Client of the Dynamics CRM 2011 Organization service (a service reference in the Silverlight
// original): the contract and data contracts carry the service's own wire names and namespaces,
// and hold only what RibbonEditor uses.
namespace LANTEBEX.RibbonEditor.CRMService
{
    static class Xrm
    {
        /// <summary>
        /// Every data contract uses this namespace, and the service contract adds "/Services" to
        /// it; element names on the wire must match the service's, or the server cannot deserialize
        /// the message.
        /// </summary>
        public const string Contracts = "http://schemas.microsoft.com/xrm/2011/Contracts";
    }

    [ServiceContract(Name = "IOrganizationService", Namespace = Xrm.Contracts + "/Services")]
    public interface IOrganizationService
    {
        [OperationContract]
        EntityCollection RetrieveMultiple(QueryBase query);

        [OperationContract]
        void Delete(string entityName, Guid id);

        [OperationContract]
        OrganizationResponse Execute(OrganizationRequest request);
    }

    [DataContract(Namespace = Xrm.Contracts)]
    [KnownType(typeof(QueryExpression))]
    public abstract class QueryBase
    {
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class QueryExpression : QueryBase
    {
        [DataMember] public ColumnSet ColumnSet { get; set; }
        [DataMember] public FilterExpression Criteria { get; set; }
        [DataMember] public string EntityName { get; set; }
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class ColumnSet
    {
        [DataMember] public bool AllColumns { get; set; }
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class FilterExpression
    {
        [DataMember] public ObservableCollection<ConditionExpression> Conditions { get; set; }
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class ConditionExpression
    {
        [DataMember] public string AttributeName { get; set; }
        [DataMember] public ConditionOperator Operator { get; set; }
        [DataMember] public ObservableCollection<object> Values { get; set; }
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public enum ConditionOperator
    {
        /// <summary>
        /// Equal is the only operator declared, so no other operator can be sent.
        /// </summary>
        [EnumMember] Equal = 0
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class Entity
    {
        [DataMember] public Guid Id { get; set; }
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class EntityCollection
    {
        [DataMember] public ObservableCollection<Entity> Entities { get; set; }
    }

    /// <summary>
    /// ItemName makes each pair serialize as a KeyValuePairOfstringanyType element, the item name
    /// the service uses for request parameters and response results.
    /// </summary>
    [CollectionDataContract(Namespace = Xrm.Contracts, ItemName = "KeyValuePairOfstringanyType")]
    public class ParameterCollection : ObservableCollection<KeyValuePair<string, object>>
    {
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class OrganizationRequest
    {
        [DataMember] public ParameterCollection Parameters { get; set; }
        [DataMember] public string RequestName { get; set; }
    }

    [DataContract(Namespace = Xrm.Contracts)]
    public class OrganizationResponse
    {
        [DataMember] public ParameterCollection Results { get; set; }
    }

    /// <summary>
    /// Completion of a call that returns a value. Result throws the call's error when it failed.
    /// </summary>
    public class ResultCompletedEventArgs<T> : AsyncCompletedEventArgs
    {
        readonly T result;

        /// <summary>
        /// The call is never cancelled and carries no user state, so only the error matters to the
        /// base class.
        /// </summary>
        public ResultCompletedEventArgs(T result, Exception error) : base(error, false, null)
        {
            this.result = result;
        }

        public T Result
        {
            // When the call failed, AsyncCompletedEventArgs throws a TargetInvocationException
            // here, with the call's error as its inner exception, instead of returning the default
            // value.
            get { RaiseExceptionIfNecessary(); return result; }
        }
    }

    public class RetrieveMultipleCompletedEventArgs : ResultCompletedEventArgs<EntityCollection>
    {
        public RetrieveMultipleCompletedEventArgs(EntityCollection result, Exception error) : base(result, error) { }
    }

    public class ExecuteCompletedEventArgs : ResultCompletedEventArgs<OrganizationResponse>
    {
        public ExecuteCompletedEventArgs(OrganizationResponse result, Exception error) : base(result, error) { }
    }

    public class OrganizationServiceClient : ClientBase<IOrganizationService>
    {
        public OrganizationServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Each completion reads these at the moment it runs, so a handler is seen if it is
        /// attached any time before the posted completion executes.
        /// </summary>
        public event EventHandler<RetrieveMultipleCompletedEventArgs> RetrieveMultipleCompleted;
        public event EventHandler<AsyncCompletedEventArgs> DeleteCompleted;
        public event EventHandler<ExecuteCompletedEventArgs> ExecuteCompleted;

        public void RetrieveMultipleAsync(QueryBase query)
        {
            Call(() => Channel.RetrieveMultiple(query),
                (result, error) => RetrieveMultipleCompleted?.Invoke(this, new RetrieveMultipleCompletedEventArgs(result, error)));
        }

        public void DeleteAsync(string entityName, Guid id)
        {
            // Delete returns nothing, so it is wrapped to return null and fit Call<T>; its
            // completion passes on only the error.
            Call<object>(() => { Channel.Delete(entityName, id); return null; },
                (result, error) => DeleteCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, false, null)));
        }

        public void ExecuteAsync(OrganizationRequest request)
        {
            Call(() => Channel.Execute(request),
                (result, error) => ExecuteCompleted?.Invoke(this, new ExecuteCompletedEventArgs(result, error)));
        }

        // Runs the call on a pool thread and raises its completion through the SynchronizationContext
        // of the caller that started it, as a generated proxy does.
        void Call<T>(Func<T> call, Action<T, Exception> completed)
        {
            // CreateOperation captures SynchronizationContext.Current and calls its
            // OperationStarted, so it must run on the caller's thread before the work is queued.
            // Under UiThread this raises the outstanding count, which keeps Run looping until the
            // completion arrives.
            AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(state =>
            {
                T result = default(T);
                Exception error = null;
                // Every exception, including service faults and transport failures, is caught and
                // handed to the completion, so the event fires once for each call whether it
                // succeeds or fails.
                try { result = call(); }
                catch (Exception ex) { error = ex; }
                // The completion is posted before OperationCompleted lowers the outstanding count.
                // A UiThread therefore sees the posted item before its count reaches zero.
                operation.PostOperationCompleted(o => completed(result, error), null);
            });
        }
    }
}
