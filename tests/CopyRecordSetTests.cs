/*
 * Exercises the CopyRecordSet plug-in against the in-memory organization. Each test gets a fresh
 * organization holding a Contoso account, one note on it and a copy-settings record asking to copy
 * that account. Some tests drive the plug-in through Execute at a chosen depth and then check what
 * was created or left unchanged. Others call CreateRecord, getNotes or GetNNRelatedRecords
 * directly, after putting settings into the plug-in's TargetEntity field by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using CrmStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CopyRecordSetSettings.Tests
{
    public class CopyRecordSetTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test starts from its
        /// own organization and no records leak between tests.
        /// </summary>
        readonly OrganizationService service = new OrganizationService();
        /// <summary>
        /// A provider with no context, passed only as the tracing service to direct CreateRecord
        /// calls; asking it for the execution context would give null.
        /// </summary>
        readonly ServiceProvider tracing;
        readonly Entity settings = new Entity("mtccp_copyrecordsetsettings");
        readonly Guid accountId;

        /// <summary>
        /// Primary names are registered for account and email because the metadata request throws
        /// for any entity not added. The account carries an owner, a state and a created-on date
        /// that the copy tests expect to be left off.
        /// </summary>
        public CopyRecordSetTests()
        {
            service.AddEntity("account", "name");
            service.AddEntity("email", "subject");
            service.Create(new Entity("systemuser"));
            accountId = service.Create(new Entity("account") { ["name"] = "Contoso", ["telephone1"] = "555", ["websiteurl"] = "contoso.com",
                ["ownerid"] = new EntityReference("systemuser", Guid.NewGuid()), ["statecode"] = new OptionSetValue(0), ["createdon"] = DateTime.UtcNow });
            service.Create(new Entity("annotation") { ["subject"] = "Call notes", ["notetext"] = "ring back", ["objectid"] = new EntityReference("account", accountId) });
            settings["mtccp_copyrecords"] = true;
            settings["mtccp_entitylogicalname"] = "account";
            settings["mtccp_recordids"] = accountId.ToString();
            // Create stores a serialized copy, so later changes to settings reach the organization
            // only through service.Update.
            settings.Id = service.Create(settings);
            tracing = new ServiceProvider(null, service);
        }

        /// <summary>
        /// The context carries only depth, organization name and the settings record as primary
        /// entity; MessageName and UserId stay unset.
        /// </summary>
        void Run(int depth)
        {
            PluginExecutionContext context = new PluginExecutionContext { Depth = depth, OrganizationName = "Org", PrimaryEntityName = settings.LogicalName, PrimaryEntityId = settings.Id };
            new CopyRecordSet().Execute(new ServiceProvider(context, service));
        }

        /// <summary>
        /// When no target is given, the stored settings are read back, so changes made through
        /// service.Update reach CreateRecord.
        /// </summary>
        CopyRecordSet PluginBehindLicence(CopyRecordSet plugin = null, Entity target = null)
        {
            plugin = plugin ?? new CopyRecordSet();
            typeof(CopyRecordSet).GetField("TargetEntity", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(plugin, target ?? service.Retrieve(settings.LogicalName, settings.Id, new ColumnSet(true)));
            return plugin;
        }

        /// <summary>
        /// Cases: no licence record gives the first message; the two keys shown, with 100 and with
        /// 0 licensed users, are both expected to be refused as expired.
        /// </summary>
        [Theory]
        [InlineData(null, 0, "License Key required for Copy Record Set, Contact LANTEBEX")]
        [InlineData("0123456789ABCDEF0", 100, "Trial Period Has Expired For This Solution.")]
        [InlineData("012-345-6789", 0, "Trial Period Has Expired For This Solution.")]
        public void ExecuteRefusesWithoutAValidLicence(string key, int licensedUsers, string message)
        {
            if (key != null)
                service.Create(new Entity("lantebex_licensing") { ["lantebex_name"] = "lantebex_copyrecordset", ["lantebex_licensekey"] = key, ["lantebex_licensedusers"] = licensedUsers });
            int before = service.Records.Count;

            // Assert.Throws matches the exact type, so the refusal must be a plain Exception and
            // not a subclass of it.
            Exception refusal = Assert.Throws<Exception>(() => Run(1));

            Assert.Equal(message, refusal.Message);
            // A refused run must create nothing and leave the settings record as it was, with the
            // copy flag still set and the same record ids.
            Assert.Equal(before, service.Records.Count);
            Entity stored = service.Retrieve(settings.LogicalName, settings.Id, new ColumnSet(true));
            Assert.True(stored.GetAttributeValue<bool>("mtccp_copyrecords"));
            Assert.Equal(accountId.ToString(), stored["mtccp_recordids"]);
        }

        /// <summary>
        /// At depth 2 the plug-in is expected to return quietly, with no new records and the copy
        /// flag still true.
        /// </summary>
        [Fact]
        public void ExecuteAtDepthTwoTouchesNothing()
        {
            int before = service.Records.Count;

            Run(2);

            Assert.Equal(before, service.Records.Count);
            Assert.True(service.Retrieve(settings.LogicalName, settings.Id, new ColumnSet(true)).GetAttributeValue<bool>("mtccp_copyrecords"));
        }

        /// <summary>
        /// Worked example: with default settings "Contoso" becomes "Contoso_Copy"; with prefix,
        /// "Clone" and "-" it becomes "Clone-Contoso", while the note subject becomes "Clone_Call
        /// notes", joined with "_" and not the "-" separator.
        /// </summary>
        [Theory]
        [InlineData(false, "Contoso_Copy", "Call notes_Copy")]
        [InlineData(true, "Clone-Contoso", "Clone_Call notes")]
        public void CreateRecordCopiesARecordAndItsNotes(bool prefix, string copyName, string copySubject)
        {
            if (prefix)
            {
                settings["mtccp_copystring"] = "Clone";
                settings["mtccp_copyseperator"] = "-";
                settings["mtccp_copystringprefix"] = true;
            }
            // The trailing semicolon leaves an empty entry after telephone1, which must not break
            // the exclusion.
            settings["mtccp_excludeattributes"] = "telephone1;";
            service.Update(settings);
            Entity source = service.Retrieve("account", accountId, new ColumnSet(true));

            // Join makes the other thread's write finish before CreateRecord runs, so the name
            // assertions show that its "Other" copy string did not reach this thread's run.
            CopyRecordSet plugin = PluginBehindLicence();
            // CRM runs another save on the same cached instance meanwhile, on its own thread
            Thread otherRun = new Thread(() => PluginBehindLicence(plugin, new Entity(settings.LogicalName) { ["mtccp_copystring"] = "Other" }));
            otherRun.Start();
            otherRun.Join();

            // Guid.Empty, "" and Guid.Empty mean a top-level copy with no parent lookup to
            // repoint.
            Guid copyId = plugin.CreateRecord(source, "account", Guid.Empty, "", Guid.Empty, service, tracing);

            Entity copy = service.Retrieve("account", copyId, new ColumnSet(true));
            Assert.NotEqual(accountId, copyId);
            Assert.Equal(copyName, copy["name"]);
            Assert.Equal("contoso.com", copy["websiteurl"]);
            // Owner, state and created-on are expected to be dropped and telephone1 excluded,
            // while websiteurl is still copied.
            foreach (string left in new[] { "ownerid", "statecode", "createdon", "telephone1" })
                Assert.False(copy.Contains(left), left);
            // The source account must keep its name and attributes, so the copy's changes must not
            // be written back to it.
            Entity original = service.Retrieve("account", accountId, new ColumnSet(true));
            Assert.Equal("Contoso", original["name"]);
            Assert.True(original.Contains("ownerid") && original.Contains("telephone1"));
            // The copy gets exactly one note, with the renamed subject and the same text, and the
            // original still has its single note.
            Entity note = Assert.Single(CopyRecordSet.getNotes(service, copyId));
            Assert.Equal(copySubject, note["subject"]);
            Assert.Equal("ring back", note["notetext"]);
            Assert.Equal("Call notes", Assert.Single(CopyRecordSet.getNotes(service, accountId))["subject"]);
        }

        [Fact]
        public void CreateRecordPointsACopiedChildAtTheNewParent()
        {
            // The party list mixes a party pointing at the account, one pointing at an unrelated
            // contact and one with only an address.
            EntityReference other = new EntityReference("contact", Guid.NewGuid());
            EntityCollection parties = new EntityCollection();
            parties.Entities.Add(new Entity("activityparty") { ["partyid"] = new EntityReference("account", accountId) });
            parties.Entities.Add(new Entity("activityparty") { ["partyid"] = other });
            parties.Entities.Add(new Entity("activityparty") { ["addressused"] = "buyer@example.com" });
            Guid emailId = service.Create(new Entity("email") { ["subject"] = "Offer", ["regardingobjectid"] = new EntityReference("account", accountId), ["to"] = parties });
            CopyRecordSet plugin = PluginBehindLicence();
            // A copy of the account is made first to act as the new parent.
            Guid newAccountId = plugin.CreateRecord(service.Retrieve("account", accountId, new ColumnSet(true)), "account", Guid.Empty, "", Guid.Empty, service, tracing);

            // Copying the email under newAccountId should repoint regardingobjectid from accountId
            // to the new account, and also any party that referenced accountId.
            Guid copyId = plugin.CreateRecord(service.Retrieve("email", emailId, new ColumnSet(true)), "account", newAccountId, "regardingobjectid", accountId, service, tracing);

            Entity copy = service.Retrieve("email", copyId, new ColumnSet(true));
            Assert.Equal(newAccountId, copy.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            EntityCollection to = copy.GetAttributeValue<EntityCollection>("to");
            // The first two parties keep their order; only the one that held accountId changes,
            // and the address-only party passes through unchanged.
            Assert.Equal(new[] { newAccountId, other.Id }, to.Entities.Take(2).Select(p => p.GetAttributeValue<EntityReference>("partyid").Id));
            Assert.Equal("buyer@example.com", to.Entities[2]["addressused"]);
            // The original email must still point at the original account.
            Assert.Equal(accountId, service.Retrieve("email", emailId, new ColumnSet(true)).GetAttributeValue<EntityReference>("regardingobjectid").Id);
        }

        [Fact]
        public void GetNNRelatedRecordsFollowsTheIntersectEntity()
        {
            Guid otherAccountId = service.Create(new Entity("account"));
            Guid[] contactIds = Enumerable.Range(0, 3).Select(i => service.Create(new Entity("contact"))).ToArray();
            foreach (Tuple<Guid, Guid> link in new[] { Tuple.Create(accountId, contactIds[0]), Tuple.Create(accountId, contactIds[1]), Tuple.Create(otherAccountId, contactIds[2]) })
                service.Create(new Entity("accountcontact") { ["accountid"] = link.Item1, ["contactid"] = link.Item2 });

            // The fifth argument names which side the given id belongs to: from the account it
            // should yield contacts 0 and 1, and from contact 2 only the other account.
            Guid[] contacts = CopyRecordSet.GetNNRelatedRecords("account", "accountid", "contact", "contactid", "account", Guid.Empty, "accountcontact", service, accountId).Select(e => e.Id).ToArray();
            Guid[] accounts = CopyRecordSet.GetNNRelatedRecords("account", "accountid", "contact", "contactid", "contact", Guid.Empty, "accountcontact", service, contactIds[2]).Select(e => e.Id).ToArray();

            Assert.Equal(contactIds.Take(2), contacts);
            Assert.Equal(new[] { otherAccountId }, accounts);
        }
    }
}
