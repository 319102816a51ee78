// Stand-in for the Dynamics CRM 2011 Organization service, which can't be had here: a console
// program that serves <org url>/XRMServices/2011/Organization.svc/web over plain http on
// loopback, keeps solutions in memory, and serves only what RibbonEditor asks of it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using LANTEBEX.RibbonEditor.CRMService;

namespace LANTEBEX.RibbonEditor.Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CrmStandIn : IOrganizationService
    {
        // Solution ids by unique name.
        public readonly Dictionary<string, Guid> Solutions = new Dictionary<string, Guid>();

        static void Main(string[] args)
        {
            Start(args[0], new CrmStandIn());
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(string orgUrl, CrmStandIn crm)
        {
            if (!new Uri(orgUrl).IsLoopback)
                throw new ArgumentException("The stand-in serves loopback addresses only: " + orgUrl);
            ServiceHost host = new ServiceHost(crm);
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, HostNameComparisonMode = HostNameComparisonMode.Exact };
            host.AddServiceEndpoint(typeof(IOrganizationService), binding, orgUrl + "/XRMServices/2011/Organization.svc/web");
            host.Open();
            Console.WriteLine("CRM stand-in serving " + orgUrl + "/XRMServices/2011/Organization.svc/web");
            return host;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            // The real service evaluates any QueryExpression. This stub accepts only a query with
            // exactly one uniquename Equal condition and throws otherwise.
            ConditionExpression condition = expression.Criteria.Conditions.Single(c => c.AttributeName == "uniquename" && c.Operator == ConditionOperator.Equal);
            Console.WriteLine("RetrieveMultiple " + expression.EntityName + " where uniquename = " + condition.Values[0]);
            ObservableCollection<Entity> found = new ObservableCollection<Entity>();
            Guid id;
            // Only the solution entity is looked up here. A query on any other entity gets an
            // empty collection, even where the real service would find records.
            if (expression.EntityName == "solution" && Solutions.TryGetValue((string)condition.Values[0], out id))
                found.Add(new Entity { Id = id });
            return new EntityCollection { Entities = found };
        }

        public void Delete(string entityName, Guid id)
        {
            Console.WriteLine("Delete " + entityName + " " + id);
            string name = Solutions.FirstOrDefault(s => s.Value == id).Key;
            if (entityName != "solution" || name == null)
                throw new FaultException("No " + entityName + " with id " + id);
            Solutions.Remove(name);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            Console.WriteLine("Execute " + request.RequestName);
            // Any request except ImportSolution gets a fault here, though the real service serves
            // many other requests.
            if (request.RequestName != "ImportSolution")
                throw new FaultException("The stand-in does not serve " + request.RequestName);
            byte[] file = (byte[])request.Parameters.Single(p => p.Key == "CustomizationFile").Value;
            using (ZipFile zip = new ZipFile(new MemoryStream(file)))
            {
                ZipEntry solution = zip.GetEntry("solution.xml");
                if (solution == null || zip.GetEntry("customizations.xml") == null)
                    throw new FaultException("The solution file lacks solution.xml or customizations.xml");
                // Only the presence of the two entries and the UniqueName is checked; nothing in
                // the customizations is applied.
                XElement uniqueName = XDocument.Load(zip.GetInputStream(solution)).Descendants("SolutionManifest").Elements("UniqueName").FirstOrDefault();
                if (uniqueName == null)
                    throw new FaultException("solution.xml has no UniqueName");
                // A solution of a name already held is updated in place and keeps its id.
                if (!Solutions.ContainsKey(uniqueName.Value))
                    Solutions[uniqueName.Value] = Guid.NewGuid();
                Console.WriteLine("Imported " + uniqueName.Value);
            }
            return new OrganizationResponse { Results = new ParameterCollection() };
        }
    }
}
