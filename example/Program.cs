// Does CRM's part for one save of a copy-settings record, on the in-memory stand-in for CRM in stubs/:
// sets up an organization, calls the plug-in as CRM calls it, then prints the organization's records.
// Arguments: [licence-key licensed-users], held in the organization's lantebex_licensing record when given.
using System;
using System.Linq;
using CopyRecordSetSettings;
using CrmStandIn;
using Microsoft.Xrm.Sdk;

namespace CopyRecordSetExample
{
    class Program
    {
        static void Main(string[] args)
        {
            OrganizationService service = new OrganizationService();
            service.AddEntity("account", "name");
            service.AddEntity("contact", "fullname");
            service.AddEntity("annotation", "subject");
            // Account is the referenced side and contact the referencing side through
            // parentcustomerid, so Dan Jump below is Contoso's child under this relationship,
            // which the settings record names in mtccp_1n.
            service.AddRelationship("contact_customer_accounts", "account", "contact", "parentcustomerid");

            Guid userId = service.Create(new Entity("systemuser") { ["fullname"] = "Ann Admin" });
            Guid contosoId = service.Create(new Entity("account") { ["name"] = "Contoso", ["ownerid"] = new EntityReference("systemuser", userId), ["statecode"] = new OptionSetValue(0) });
            Guid fabrikamId = service.Create(new Entity("account") { ["name"] = "Fabrikam" });
            service.Create(new Entity("annotation") { ["subject"] = "Call notes", ["notetext"] = "Ring back on Monday", ["objectid"] = new EntityReference("account", contosoId) });
            service.Create(new Entity("contact") { ["fullname"] = "Dan Jump", ["lastname"] = "Jump", ["parentcustomerid"] = new EntityReference("account", contosoId) });
            // mtccp_recordids holds both account ids joined by ";", in Guid's default hyphenated
            // form, so the one settings record asks for Contoso and Fabrikam to be copied.
            Guid settingsId = service.Create(new Entity("mtccp_copyrecordsetsettings") { ["mtccp_copyrecords"] = true, ["mtccp_entitylogicalname"] = "account",
                ["mtccp_recordids"] = contosoId + ";" + fabrikamId, ["mtccp_1n"] = "contact_customer_accounts", ["mtccp_copystring"] = "Copy" });
            // The licence record is created only when exactly two arguments are given; a second
            // argument that is not a whole number makes int.Parse throw before the plug-in runs.
            if (args.Length == 2)
                service.Create(new Entity("lantebex_licensing") { ["lantebex_name"] = "lantebex_copyrecordset", ["lantebex_licensekey"] = args[0], ["lantebex_licensedusers"] = int.Parse(args[1]) });

            // Depth stays 1 because the tests expect a run at depth 2 to change nothing.
            PluginExecutionContext context = new PluginExecutionContext { Depth = 1, MessageName = "Update", OrganizationName = "Example", UserId = userId,
                PrimaryEntityName = "mtccp_copyrecordsetsettings", PrimaryEntityId = settingsId };
            // Catching here lets a refusal, such as a missing licence, print its message and still
            // fall through to the listing, so the unchanged organization is shown.
            try
            {
                new CopyRecordSet().Execute(new ServiceProvider(context, service));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // Create appends to Records, so the list prints in creation order: the seeded records
            // first, then any copies the plug-in made.
            foreach (Entity record in service.Records)
                Console.WriteLine(record.LogicalName + ": " + string.Join(", ", record.Attributes.Select(a => a.Key + "=" + Show(a.Value))));
        }

        /// <summary>
        /// Prints a lookup as "logicalname:id" and an option set as its number, since their own
        /// ToString would not show the id or value; everything else uses ToString.
        /// </summary>
        static string Show(object value)
        {
            if (value is EntityReference)
                return ((EntityReference)value).LogicalName + ":" + ((EntityReference)value).Id;
            if (value is OptionSetValue)
                return ((OptionSetValue)value).Value.ToString();
            return value.ToString();
        }
    }
}
