/*
 * Builds a Dynamics CRM solution package and imports it over the organization web service, first
 * deleting any solution with the same unique name. Import stores its arguments in the fields,
 * creates the service client and starts a lookup by unique name. The lookup handler either deletes
 * the first match and continues from the delete handler, or goes straight to ImportSol. ImportSol
 * fills embedded XML templates with ribbon rules, commands and custom actions for each entity,
 * zips them and sends an ImportSolution request whose completion reaches Response.
 * getExistingSolutionToDelete runs the same lookup and delete on its own and reports to
 * ResponseDelete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using LANTEBEX.RibbonEditor.CRMService;
using System.Security;


namespace LANTEBEX.RibbonEditor
{
    /// <summary>
    /// Signature of the import callback: it gets the ImportSolution completion, or a lookup error
    /// wrapped in ExecuteCompletedEventArgs.
    /// </summary>
    public delegate void RequestCompletedDel(object sender, ExecuteCompletedEventArgs e);
    /// <summary>
    /// Signature of the delete callback: it gets either the lookup's completion or the delete's
    /// completion.
    /// </summary>
    public delegate void RequestCompletedDelete(object sender, AsyncCompletedEventArgs e);

    public class RibbonEditor : INotifyPropertyChanged
    {
        RequestCompletedDel response;
        /// <summary>
        /// ImportSol sets this from its res argument, and service_ExecuteCompleted calls it, so it
        /// must be set before the import completes.
        /// </summary>
        public RequestCompletedDel Response
        {
            get { return response; }
            set { response = value; }
        }
        RequestCompletedDelete responseDelete;
        public RequestCompletedDelete ResponseDelete
        {
            get { return responseDelete; }
            set { responseDelete = value; }
        }

        OrganizationServiceClient service;
        /// <summary>
        /// Import and getExistingSolutionToDelete each replace this with a new client, and the
        /// async handlers attach to whichever client is current when they run.
        /// </summary>
        public OrganizationServiceClient Service
        {
            get { return service; }
            set { service = value; }
        }
        //Memory Stream variable that contains imported solution
        MemoryStream ImportedStream;
        //To import solution generating dynamic xml using xdocument.
        public void Import(string SolutionName, string[] Entityname, string[] LogicalName, XElement[] CustomAction, XElement[] CommandDefinition, XElement[] EnableRule, XElement[] DisplayRule, bool[] Maingrid, bool[] Subgrid, RequestCompletedDel res, Uri serverurl, bool newCRM)
        {
            //assign values of imported solution to solution variables
            solname = SolutionName;
            // These values are kept in fields because the lookup and delete handlers run later and
            // must call ImportSol with the same arguments.
            ename = Entityname;
            lname = LogicalName;
            customAction = CustomAction;
            commandDefinition = CommandDefinition;
            enableRule = EnableRule;
            displayRule = DisplayRule;
            mainGrid = Maingrid;
            subGrid = Subgrid;
            resptoreturn = res;
            servurl = serverurl;
            isNewCRM = newCRM;

            //creating URI from [SERVER NAME] and Organization.svc
            Uri URI = new Uri(serverurl + "/XRMServices/2011/Organization.svc/web");
            // Security mode follows the URL scheme: an https server uses Transport security, and
            // any other scheme uses TransportCredentialOnly, which sends credentials over the
            // plain transport.
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(Uri.UriSchemeHttps == URI.Scheme ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly);
            // The size limits are raised to the maximum and every timeout is set to ten minutes,
            // because both the package upload and its results can be large and slow.
            basicHttpBinding.MaxReceivedMessageSize = int.MaxValue;
            basicHttpBinding.MaxBufferSize = int.MaxValue;
            basicHttpBinding.SendTimeout = TimeSpan.FromMinutes(10);
            basicHttpBinding.CloseTimeout = TimeSpan.FromMinutes(10);
            basicHttpBinding.OpenTimeout = TimeSpan.FromMinutes(10);
            basicHttpBinding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            Service = new OrganizationServiceClient(basicHttpBinding, new System.ServiceModel.EndpointAddress(URI));
            // This starts the chain: lookup, then an optional delete, then ImportSol, each one
            // begun from the previous step's completion handler.
            getexistingsolution();
        }
        public void getexistingsolution()
        {
            //Get existing solution
            QueryExpression qe = new QueryExpression
            {
                EntityName = "solution",
                ColumnSet = new ColumnSet { AllColumns = true },

                Criteria = new FilterExpression
                {
                    Conditions = new ObservableCollection<ConditionExpression>
    {
        new ConditionExpression { 
            // The query matches solutions whose uniquename equals solname and asks for all
            // columns.
            AttributeName = "uniquename" ,
            Operator=ConditionOperator.Equal,
          Values=new ObservableCollection<object> {solname.ToString()}
        }
    }
                }
            };
            // The result arrives in service_RetrieveMultipleCompleted, which is attached here.
            service.RetrieveMultipleAsync(qe);
            service.RetrieveMultipleCompleted += new EventHandler<RetrieveMultipleCompletedEventArgs>(service_RetrieveMultipleCompleted);
        }
        void service_RetrieveMultipleCompleted(object sender, RetrieveMultipleCompletedEventArgs e)
        {
            // The handler detaches itself, so a later lookup on the same client does not run this
            // import step again.
            service.RetrieveMultipleCompleted -= new EventHandler<RetrieveMultipleCompletedEventArgs>(service_RetrieveMultipleCompleted);
            // Only the first match is used. When nothing matches, the import starts at once
            // without a delete. When the lookup fails, Response gets its error.
            if (e.Error != null)
                resptoreturn(sender, new ExecuteCompletedEventArgs(null, e.Error));
            else if (e.Result.Entities.Count != 0 && e.Result.Entities[0].Id != null)
            {
                // The first matching solution is deleted, and the import continues from
                // service_DeleteCompleted.
                service.DeleteAsync("solution", e.Result.Entities[0].Id);
                service.DeleteCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(service_DeleteCompleted);
            }
            else
            {
                ImportSol(solname, ename, lname, customAction, commandDefinition, enableRule, displayRule, mainGrid, subGrid, resptoreturn, servurl, isNewCRM);
            }
        }
        void service_DeleteCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            service.DeleteCompleted -= new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(service_DeleteCompleted);
            // The import runs once the delete completes; the delete's own result is not examined.
            ImportSol(solname, ename, lname, customAction, commandDefinition, enableRule, displayRule, mainGrid, subGrid, resptoreturn, servurl, isNewCRM);
        }
        /// <summary>
        /// Builds the package in memory from three embedded templates, edits solution.xml and
        /// customizations.xml, then sends it as an ImportSolution request. Entityname, LogicalName,
        /// Maingrid and Subgrid are read at the same index, so they must be at least as long as
        /// Entityname.
        /// </summary>
        public void ImportSol(string SolutionName, string[] Entityname, string[] LogicalName, XElement[] CustomAction, XElement[] CommandDefinition, XElement[] EnableRule, XElement[] DisplayRule, bool[] Maingrid, bool[] Subgrid, RequestCompletedDel res, Uri serverurl, bool newCRM)
        {
            //Import Solution
            Response = res;
            // mem.ToArray() later still returns the zip bytes after the zip stream is disposed,
            // because MemoryStream.ToArray works on a closed stream.
            MemoryStream mem = new MemoryStream();
            using (ZipOutputStream zipStream = new ZipOutputStream(mem))
            {
                //load new solution from Silverlight resource
                XDocument document = XDocument.Load(typeof(RibbonEditor).Assembly.GetManifestResourceStream("LANTEBEX.RibbonEditor;component/Resources/solution.xml"));
                //update version for new CRM
                if (newCRM)
                {
                    // For the newer server, the template's version attribute is overwritten,
                    // minimumversion is dropped, and SolutionPackageVersion is added.
                    document.Root.Attributes("version").FirstOrDefault().Value = "6.1.0001.1847";
                    document.Root.Attributes("minimumversion").Remove();
                    document.Root.Add(new XAttribute("SolutionPackageVersion", "6.1"));
                }

                // The content-types template is written out unchanged; only solution.xml and
                // customizations.xml are edited.
                XDocument content = XDocument.Load(typeof(RibbonEditor).Assembly.GetManifestResourceStream("LANTEBEX.RibbonEditor;component/Resources/[Content_Types].xml"));
                XDocument customization = XDocument.Load(typeof(RibbonEditor).Assembly.GetManifestResourceStream("LANTEBEX.RibbonEditor;component/Resources/customizations.xml"));
                // The template must contain a SolutionManifest element, since the lines below use
                // it without a null check.
                XElement solutionManifest = document.Descendants("SolutionManifest").FirstOrDefault();
                
                XElement localizedName = solutionManifest.Element("LocalizedName");
                // SolutionName is escaped, so a quote, < or & in it stays text in the markup.
                if (localizedName == null)
                    solutionManifest.AddFirst(XElement.Parse(string.Format("<LocalizedNames><LocalizedName description=\"{0}\" languagecode=\"1033\" /></LocalizedNames>", SecurityElement.Escape(SolutionName))));

               
                // Both the name elements are inserted with AddFirst, so when both are missing the
                // manifest starts with UniqueName, then LocalizedNames, then the template's own
                // children.
                XElement uniqueName = solutionManifest.Element("UniqueName");
                if (uniqueName == null)
                    solutionManifest.AddFirst(XElement.Parse(string.Format(" <UniqueName>{0}</UniqueName>", SecurityElement.Escape(SolutionName))));
                // i is the shared index into the parallel arrays. It advances for null names too,
                // so with Entityname {null, "account"} the account entry uses LogicalName[1],
                // Maingrid[1] and Subgrid[1].
                int i = 0;
                foreach (string entityname in Entityname)
                {
                    if (entityname != null)
                    {
                        XElement rootComponents = solutionManifest.Element("RootComponents");
                        // Each entity is listed as a RootComponent of type 1, using its logical
                        // name as schemaName.
                        rootComponents.AddFirst(XElement.Parse(string.Format("<RootComponent schemaName=\"{0}\" type=\"1\" />",
                            LogicalName[i])));

                        // Entities is searched anywhere in the customizations template, not only
                        // directly under the root.
                        XElement entities = customization.Descendants("Entities").FirstOrDefault();
                        if (entities == null)
                        {
                            customization.AddFirst(new XElement("Entities"));
                            entities = customization.Element("Entities");
                        }
                        // An existing Entity matches when its lowercased Name equals entityname
                        // exactly, so a mixed-case entityname never matches and a new Entity is
                        // added.
                        XElement entity = entities.Descendants("Entity").FirstOrDefault(obj => obj.Element("Name").Value.ToLower() == entityname);
                        if (entity == null)
                        {
                            // The new Entity skeleton gets an empty RibbonDiffXml, and the
                            // sections below fill that element.
                            entities.AddFirst(XElement.Parse(string.Format("<Entity><Name LocalizedName=\"{0}\" OriginalName=\"{0}\">{0}</Name><ObjectTypeCode>1</ObjectTypeCode><RibbonDiffXml></RibbonDiffXml></Entity>", entityname)));
                        }

                        // A new Entity was added first, so Element("Entity") finds it.
                        XElement ribbondiffxml = (entity ?? entities.Element("Entity")).Descendants("RibbonDiffXml").FirstOrDefault();

                        // add rules

                        if ((EnableRule != null && EnableRule.Length > 0) || (DisplayRule != null && DisplayRule.Length > 0))
                        {
                            // RuleDefinitions is created only when enable or display rules are
                            // given. A new one gets a TabDisplayRules child first, so LastNode is
                            // not null when the next sections are appended.
                            XElement ruledefinitions = ribbondiffxml.Element("RuleDefinitions");
                            if (ruledefinitions == null)
                            {
                                ribbondiffxml.AddFirst(new XElement("RuleDefinitions"));
                                ruledefinitions = ribbondiffxml.Element("RuleDefinitions");
                                ruledefinitions.AddFirst(new XElement("TabDisplayRules"));
                            }


                            // displays
                            XElement displaydefinitions = ruledefinitions.Element("DisplayRules");
                            if (displaydefinitions == null)
                            {
                                // LastNode.AddAfterSelf appends at the end, so a newly built
                                // RuleDefinitions ends up ordered as TabDisplayRules,
                                // DisplayRules, EnableRules.
                                ruledefinitions.LastNode.AddAfterSelf(new XElement("DisplayRules"));
                                displaydefinitions = ruledefinitions.Element("DisplayRules");
                            }
                            if (DisplayRule != null && DisplayRule.Length > 0)
                            {
                                foreach (XElement dis in DisplayRule)
                                {
                                    string id = dis.Attribute("Id").Value;

                                    // When both Maingrid and Subgrid are true, the rule appears
                                    // twice. An XElement that already has a parent is copied on
                                    // add rather than moved, which also holds when the same rule
                                    // is added for a later entity.
                                    if (Maingrid[i])
                                        displaydefinitions.AddFirst(dis);
                                    if (Subgrid[i])
                                        displaydefinitions.AddFirst(dis);

                                }
                            }

                            // enables 
                            XElement enabledefinitions = ruledefinitions.Element("EnableRules");
                            if (enabledefinitions == null)
                            {
                                ruledefinitions.LastNode.AddAfterSelf(new XElement("EnableRules"));
                                enabledefinitions = ruledefinitions.Element("EnableRules");

                            }
                            if (EnableRule != null && EnableRule.Length > 0)
                            {
                                foreach (XElement dis in EnableRule)
                                {
                                    string id = dis.Attribute("Id").Value;
                                    // Enable rules follow the same main-grid and subgrid rule as
                                    // display rules, so each rule can be added zero, one or two
                                    // times for this entity.
                                    if (Maingrid[i])
                                        enabledefinitions.AddFirst(dis);
                                    if (Subgrid[i])
                                        enabledefinitions.AddFirst(dis);

                                }
                            }
                        }
                        // CommandDefinitions and then CustomActions are both inserted with
                        // AddFirst, so a fresh RibbonDiffXml reads CustomActions,
                        // CommandDefinitions, RuleDefinitions.
                        XElement commanddefinitions = ribbondiffxml.Element("CommandDefinitions");
                        if (commanddefinitions == null)
                        {
                            ribbondiffxml.AddFirst(new XElement("CommandDefinitions"));
                            commanddefinitions = ribbondiffxml.Element("CommandDefinitions");
                        }

                        // Unlike the rule arrays, CommandDefinition and CustomAction are used
                        // without a null check, so callers must pass arrays, which may be empty.
                        if (CommandDefinition.Length > 0)
                        {
                            foreach (XElement comm in CommandDefinition)
                            {
                                string id = comm.Attribute("Id").Value;
                                // Commands are added with the same flag logic as rules, so both
                                // flags set gives two copies of each command.
                                if (Maingrid[i])
                                    commanddefinitions.AddFirst(comm);
                                if (Subgrid[i])
                                    commanddefinitions.AddFirst(comm);
                            }
                        }

                        XElement customactions = ribbondiffxml.Element("CustomActions");
                        if (customactions == null)
                        {
                            ribbondiffxml.AddFirst(new XElement("CustomActions"));
                            customactions = ribbondiffxml.Element("CustomActions");
                        }

                        if (CustomAction.Length > 0)
                        {
                            foreach (XElement au in CustomAction)
                            {
                                string id = au.Attribute("Id").Value;
                                if (Maingrid[i])
                                {
                                    // The custom action's markup is treated as a format string:
                                    // each {0} becomes the entity's logical name, so an attribute
                                    // "{0}.Button" with "account" becomes "account.Button". Any
                                    // other literal brace must be written doubled, or
                                    // string.Format throws.
                                    string s = au.ToString();
                                    // Parse builds a fresh element each time, so setting both
                                    // flags adds two independent copies.
                                    var c = XElement.Parse(string.Format(s, LogicalName[i]));
                                    customactions.AddFirst(c);
                                }
                                if (Subgrid[i])
                                {
                                    string s = au.ToString();
                                    var c = XElement.Parse(string.Format(s, LogicalName[i]));
                                    customactions.AddFirst(c);
                                }
                            }
                        }
                    }
                    // The index advances outside the null check, which keeps it aligned with
                    // Entityname's positions.
                    i++;
                }

                // Each entry holds the UTF-8 bytes of the document's ToString() text, which has no
                // XML declaration, under the file name the package expects.
                zipStream.PutNextEntry(new ZipEntry("solution.xml"));
                zipStream.Write(Encoding.UTF8.GetBytes(document.ToString()), 0, Encoding.UTF8.GetBytes(document.ToString()).Length);
                zipStream.PutNextEntry(new ZipEntry("[Content_Types].xml"));
                zipStream.Write(Encoding.UTF8.GetBytes(content.ToString()), 0, Encoding.UTF8.GetBytes(content.ToString()).Length);
                zipStream.PutNextEntry(new ZipEntry("customizations.xml"));
                zipStream.Write(Encoding.UTF8.GetBytes(customization.ToString()), 0, Encoding.UTF8.GetBytes(customization.ToString()).Length);
                // Finish writes the zip's central directory, which must happen before the bytes
                // are read out of mem.
                zipStream.Finish();
                mem.Position = 0;
            }
            OrganizationRequest impo = new OrganizationRequest();
            impo.RequestName = "ImportSolution";
            impo.Parameters = new ParameterCollection();
            // The request carries the zip bytes as the customization file, an empty job id, and
            // false for publishing workflows and for overwriting unmanaged customizations.
            impo.Parameters.Add(new KeyValuePair<string, object>("CustomizationFile", mem.ToArray()));
            impo.Parameters.Add(new KeyValuePair<string, object>("ImportJobId", Guid.Empty));
            impo.Parameters.Add(new KeyValuePair<string, object>("PublishWorkflows", false));
            impo.Parameters.Add(new KeyValuePair<string, object>("OverwriteUnmanagedCustomizations", false));
            // The stream is kept so service_ExecuteCompleted can add the package bytes to the
            // results.
            ImportedStream = mem;
            // The completion arrives in service_ExecuteCompleted, which is attached here and
            // passes the result on to Response.
            Service.ExecuteAsync(impo);
            Service.ExecuteCompleted += new EventHandler<ExecuteCompletedEventArgs>(service_ExecuteCompleted);
        }
        void service_ExecuteCompleted(object sender, ExecuteCompletedEventArgs e)
        {
            if (ImportedStream != null && e.Error == null)
            {
                // The package bytes are added to the results under "SolutionZip". A failed import
                // reaches Response with its error.
                e.Result.Results.Add(
                    new KeyValuePair<string, object>("SolutionZip", ImportedStream.ToArray()));
            }
            // Response gets the import result, with the package bytes when the call succeeded, or
            // the call's error.
            Response(sender, e);
        }
        /// <summary>
        /// A separate entry point that only deletes the solution with this unique name. It
        /// overwrites solname and servurl, which the import path shares, and reports through
        /// ResponseDelete.
        /// </summary>
        public void getExistingSolutionToDelete(string Solutionname, Uri serverUrl, RequestCompletedDelete retunresponce)
        {
            solname = Solutionname;
            servurl = serverUrl;
            ResponseDelete = retunresponce;
            //creating URI from [SERVER NAME] and Organization.svc
            Uri URI = new Uri(serverUrl + "/XRMServices/2011/Organization.svc/web");
            // The binding matches the one Import builds: security chosen by scheme, maximum
            // message sizes and ten-minute timeouts.
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(Uri.UriSchemeHttps == URI.Scheme ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly);
            basicHttpBinding.MaxReceivedMessageSize = int.MaxValue;
            basicHttpBinding.MaxBufferSize = int.MaxValue;
            basicHttpBinding.SendTimeout = TimeSpan.FromMinutes(10);
            basicHttpBinding.CloseTimeout = TimeSpan.FromMinutes(10);
            basicHttpBinding.OpenTimeout = TimeSpan.FromMinutes(10);
            basicHttpBinding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            Service = new OrganizationServiceClient(basicHttpBinding, new System.ServiceModel.EndpointAddress(URI));

            //Get existing solution
            QueryExpression qe = new QueryExpression
            {
                EntityName = "solution",
                ColumnSet = new ColumnSet { AllColumns = true },

                Criteria = new FilterExpression
                {
                    Conditions = new ObservableCollection<ConditionExpression>
    {
        new ConditionExpression { 
            AttributeName = "uniquename" ,
            Operator=ConditionOperator.Equal,
           Values=new ObservableCollection<object> {solname.ToString()}
        }
    }
                }
            };
            // The result arrives in service_RetrieveSolutionForDeleteCompleted, attached here.
            service.RetrieveMultipleAsync(qe);
            service.RetrieveMultipleCompleted += new EventHandler<RetrieveMultipleCompletedEventArgs>(service_RetrieveSolutionForDeleteCompleted);
        }
        //get all solution entities from query
        void service_RetrieveSolutionForDeleteCompleted(object sender, RetrieveMultipleCompletedEventArgs e)
        {
            // The handler detaches itself, so a later lookup on this client does not trigger
            // another delete.
            service.RetrieveMultipleCompleted -= new EventHandler<RetrieveMultipleCompletedEventArgs>(service_RetrieveSolutionForDeleteCompleted);
            // When the lookup fails or no solution matches, nothing is deleted and ResponseDelete
            // gets the lookup's completion, with its error if any.
            if (e.Error == null && e.Result.Entities.Count != 0 && e.Result.Entities[0].Id != null)
            {
                // Only the first match is deleted; service_SolutionDeletingCompleted passes the
                // outcome on.
                service.DeleteAsync("solution", e.Result.Entities[0].Id);
                service.DeleteCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(service_SolutionDeletingCompleted);
            }
            else
                ResponseDelete(sender, e);
        }
        void service_SolutionDeletingCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The delete's completion, including any error it carries, goes to the caller
            // unchanged.
            ResponseDelete(sender, e);
        }



        # region from Constructer
        // solution variables
        private string[] ename;
        /// <summary>
        /// lname, mainGrid and subGrid are indexed in step with ename, one position per entity.
        /// </summary>
        private string[] lname;
        private XElement[] customAction;
        private XElement[] commandDefinition;
        private XElement[] enableRule;
        private XElement[] displayRule;
        private bool[] mainGrid;
        private bool[] subGrid;
        /// <summary>
        /// Besides serving as the import callback, this also gets a failed lookup's error from
        /// service_RetrieveMultipleCompleted.
        /// </summary>
        private RequestCompletedDel resptoreturn;
        private Uri servurl;
        /// <summary>
        /// When true, ImportSol rewrites the solution.xml version attributes for the newer server.
        /// </summary>
        private bool isNewCRM;
        private string solname = "";
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
