/*
 * Copies records in Dynamics CRM. A settings record (the plugin's primary entity) lists the
 * records to copy and the options for copying them. After a licence check, Execute reads that
 * record and walks its semicolon-separated record ids. For each id it copies the source record
 * through CreateRecord. It then copies the child records of each listed one-to-many relationship,
 * pointing their lookup at the new copy. CreateRecord reads naming and exclusion options from the
 * thread-static TargetEntity, so Execute must load it before any copy is made. When the list is
 * done, the settings record's id list is cleared and its flag reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;

namespace CopyRecordSetSettings
{
    public partial class CopyRecordSet : IPlugin
    {
        /// <summary>
        /// Id of the source record currently being copied, set once per listed id. Execute passes
        /// it to CreateRecord for children so references to the old parent can be recognised and
        /// redirected. ThreadStatic keeps each thread's value separate.
        /// </summary>
        [ThreadStatic] static Guid ParentOldRecordId;
        /// <summary>
        /// Holds the most recently retrieved source record; it is reassigned on every pass of the
        /// record-id loop.
        /// </summary>
        [ThreadStatic] static Entity SaveData;
        /// <summary>
        /// The full settings record. CreateRecord reads the copy string, separator, prefix flag and
        /// exclusion list from it, and Execute saves it back at the end.
        /// </summary>
        [ThreadStatic] static Entity TargetEntity;

        /// <summary>
        /// Entry point called by the platform. It builds a service running as the calling user,
        /// checks the licence and performs every copy. It then resets the settings record so a
        /// later save does not repeat the work.
        /// </summary>
        public void Execute(System.IServiceProvider ServiceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)ServiceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)ServiceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId); 
            ITracingService TracingService = (ITracingService)ServiceProvider.GetService(typeof(ITracingService));

            // Any plugin run caused by this method's own Create or Update calls arrives with Depth
            // above 1 and stops here, so the final Update does not start another copy.
            if (context.Depth > 1) return;
            
            // checkLicense throws when no usable licence record exists; a false result falls
            // through to the exception in the else branch.
            if (checkLicense(service, context.OrganizationName.ToLower()))
            {
                // Re-reads every column from the database instead of using the Target input
                // parameter, so options not sent in the triggering message are still available.
                TargetEntity = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));

                string EntityLogicalName = string.Empty;
                string RelatedEntityAttributeName = string.Empty;

                TracingService.Trace("target entity: " + TargetEntity.LogicalName); 
                if (TargetEntity != null)
                {
                    TracingService.Trace("Target Entity Id::" + TargetEntity.Id);
                    // GetAttributeValue<bool> yields false when the flag is absent, so copying
                    // runs only when it is explicitly set. The reset and Update below run either
                    // way.
                    if (TargetEntity.GetAttributeValue<bool>("mtccp_copyrecords"))
                    {
                        TracingService.Trace("Copy Records::" + TargetEntity["mtccp_copyrecords"]);
                        Guid CopyRecordId = Guid.Empty;
                        EntityLogicalName = TargetEntity.Attributes.Contains("mtccp_entitylogicalname") ? TargetEntity.GetAttributeValue<string>("mtccp_entitylogicalname") : string.Empty;
                        TracingService.Trace("EntityLogicalName::" + TargetEntity["mtccp_entitylogicalname"]);

                        var OneToN = TargetEntity.Attributes.Contains("mtccp_1n") ? TargetEntity.GetAttributeValue<string>("mtccp_1n") : string.Empty;
                        TracingService.Trace("OneToN::" + OneToN);

                        var NtoNRel = TargetEntity.Attributes.Contains("mtccp_nn") ? TargetEntity.GetAttributeValue<string>("mtccp_nn") : string.Empty;
                        TracingService.Trace("NtoNRel::" + NtoNRel);
                        // Splitting an empty string gives a single empty element, so these arrays
                        // always have at least one entry; empty entries are skipped inside the
                        // loops.
                        string[] OneToNArr = (OneToN).Split(';');
                        string[] NtoNRelArr = (NtoNRel).Split(';');
                        TracingService.Trace("NtoNRel::2");
                        var RecordIds = TargetEntity.Attributes.Contains("mtccp_recordids") ? TargetEntity.GetAttributeValue<string>("mtccp_recordids").Trim() : string.Empty;
                        string[] RecordIdArr = (RecordIds).Split(';');
                        TracingService.Trace("count" + RecordIdArr.Count());
                        // Always true, because Split never returns an empty array; empty ids are
                        // filtered out per element instead.
                        if (RecordIdArr.Count() > 0)
                        {
                            TracingService.Trace("NtoNRel::21" + EntityLogicalName);
                            for (int i = 0; i < RecordIdArr.Count(); i++)
                            {
                                TracingService.Trace("NtoNRel::22" + RecordIdArr[i]);
                                // Skips blanks such as the trailing empty element of "id1;id2;". A
                                // non-empty entry that is not a valid Guid makes the Guid
                                // constructor throw, which ends the whole run.
                                if (!string.IsNullOrEmpty(RecordIdArr[i]))
                                {
                                    SaveData = service.Retrieve(EntityLogicalName, new Guid(RecordIdArr[i]), new ColumnSet(true));
                                    Entity ent = SaveData;
                                    ParentOldRecordId = ent.Id;                                                                     

                                    TracingService.Trace("NtoNRel::23");
                                    // Top-level copy. ParentCreatedRecordId is Guid.Empty, so
                                    // CreateRecord leaves every lookup as it is.
                                    // RelatedEntityAttributeName may still hold the previous
                                    // iteration's value, but it has no effect without a parent id.
                                    CopyRecordId = CreateRecord(ent, EntityLogicalName, Guid.Empty, RelatedEntityAttributeName, Guid.Empty, service, TracingService);
                                    TracingService.Trace("CopyRecordId::" + CopyRecordId);
                                    if (OneToNArr != null && OneToNArr.Count() > 0)
                                    {
                                        TracingService.Trace("1ToN Count::" + OneToNArr.Count());
                                        for (int j = 0; j < OneToNArr.Count(); j++)
                                        {
                                            if (OneToNArr[j] != "")
                                            {
                                                RetrieveRelationshipRequest req = new RetrieveRelationshipRequest();
                                                // Removes leading newlines so relationship names
                                                // entered one per line after each semicolon still
                                                // match; trailing whitespace is not removed.
                                                req.Name = OneToNArr[j].TrimStart('\n');
                                                RetrieveRelationshipResponse respRelationship = (RetrieveRelationshipResponse)service.Execute(req);
                                                // The name must belong to a one-to-many
                                                // relationship. Any other metadata type fails this
                                                // cast and ends the run.
                                                OneToManyRelationshipMetadata OneToManyRelationshipMetadata = (OneToManyRelationshipMetadata)respRelationship.RelationshipMetadata;
                                                // ReferencingEntity is the child entity that holds
                                                // the lookup. ReferencingAttribute, read below, is
                                                // that lookup column. ReferencedEntity is the parent
                                                // side.
                                                String RelatedEntityName = OneToManyRelationshipMetadata.ReferencingEntity;
                                                TracingService.Trace("RelatedEntityName::" + RelatedEntityName);

                                                String PrimaryEntity = OneToManyRelationshipMetadata.ReferencedEntity;
                                                TracingService.Trace("PrimaryEntity::" + PrimaryEntity);

                                                RelatedEntityAttributeName = OneToManyRelationshipMetadata.ReferencingAttribute;
                                                TracingService.Trace("RelatedEntityName::" + RelatedEntityAttributeName);
                                                if (RelatedEntityName != null)
                                                {
                                                    QueryExpression query = new QueryExpression(RelatedEntityName);
                                                    query.ColumnSet = new ColumnSet(true);
                                                    FilterExpression fe = new FilterExpression();
                                                    // Selects child records whose lookup equals the
                                                    // source id, compared as the id string taken from
                                                    // the settings record.
                                                    fe.AddCondition(RelatedEntityAttributeName, ConditionOperator.Equal, RecordIdArr[i]);
                                                    query.Criteria = fe;
                                                    RetrieveMultipleRequest RelatedRequest = new RetrieveMultipleRequest();
                                                    RelatedRequest.Query = query;
                                                    RetrieveMultipleResponse RelatedResponse = (RetrieveMultipleResponse)service.Execute(RelatedRequest);
                                                    TracingService.Trace("Result::" + RelatedResponse.EntityCollection.Entities.Count);
                                                    if (RelatedResponse.EntityCollection != null && RelatedResponse.EntityCollection.Entities.Count > 0)
                                                    {
                                                        foreach (Entity entity in RelatedResponse.EntityCollection.Entities)
                                                        {
                                                            // The parent's entity name and new id let
                                                            // CreateRecord point the child's lookup at the copy.
                                                            // Only one level is copied, because CreateRecord
                                                            // does not look for the child's own children.
                                                            Guid returnguid = CreateRecord(entity, EntityLogicalName, CopyRecordId, RelatedEntityAttributeName, ParentOldRecordId, service, TracingService);
                                                            if (returnguid == Guid.Empty)
                                                                TracingService.Trace("New Guid not the Cloned RecordId");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }                               
                                }
                            }
                        }

                        // A single id, with or without a trailing semicolon ("id" or "id;" split
                        // into one or two elements), stores the new copy's id on the settings
                        // record. With more ids, mtccp_copiedid is left unchanged.
                        if (RecordIdArr.Count() == 1 || RecordIdArr.Count() == 2)
                        {
                            if (RecordIdArr[0] != "")
                            {
                                TargetEntity["mtccp_copiedid"] = CopyRecordId.ToString();
                            }
                        }
                    }

                    // Clearing the list and the flag stops the same records from being copied
                    // again when the settings record is next saved. The Update writes back every
                    // retrieved column, including mtccp_copiedid.
                    TargetEntity["mtccp_recordids"] = "";
                    TargetEntity["mtccp_copyrecords"] = false;
                    service.Update(TargetEntity);
                }


            }
            else
            {               
                // Raised when the licence check returns false, which blocks the whole operation.
                throw new Exception("Trial Period Has Expired For This Solution.");
            }
        }

        /// <summary>
        /// Strips system fields from the passed entity in place and renames its name fields. It
        /// rewrites lookups when ParentCreatedRecordId is set, then creates the record and copies
        /// the source's notes onto it. Returns the new id. Any failure is rethrown as
        /// InvalidPluginExecutionException, so Execute stops at the first record that cannot be
        /// copied.
        /// </summary>
        public Guid CreateRecord(Entity ent, string ParentRecLogicalname, Guid ParentCreatedRecordId, string RelatedEntityAttributeName, Guid ParentOldRecordId, IOrganizationService service, ITracingService TracingService)
        {
            List<Entity> getnotesrecords = getNotes(service, ent.Id);            
            Guid CreatedID = Guid.Empty;
            Guid ownerid = Guid.Empty;

            int statuscode = -1;
            int statecode = -1;

            try
            {
                // Reads entity metadata only to learn which attribute is the primary name, so the
                // rename works for any entity type.
                RetrieveEntityRequest entityRetrieveReq = new RetrieveEntityRequest();
                entityRetrieveReq.EntityFilters = EntityFilters.Entity;
                entityRetrieveReq.LogicalName = ent.LogicalName;
                RetrieveEntityResponse entityRetrieveRes = (RetrieveEntityResponse)service.Execute(entityRetrieveReq);
                string entityPrimaryAttributeName = entityRetrieveRes.EntityMetadata.PrimaryNameAttribute.ToString();
                TracingService.Trace("EntityPrimaryAttributeName::" + entityPrimaryAttributeName);
                if (ent.Attributes.Contains(entityPrimaryAttributeName))
                {
                    string name = ent.GetAttributeValue<string>(entityPrimaryAttributeName);
                    ent.Attributes.Remove(entityPrimaryAttributeName);

                    // Defaults apply when the settings record lacks the option. With defaults, a
                    // name "Acme" becomes "Acme_Copy"; with the prefix flag set it becomes
                    // "Copy_Acme".
                    string copyString = TargetEntity.Attributes.Contains("mtccp_copystring") ? TargetEntity.GetAttributeValue<string>("mtccp_copystring") : "Copy";

                    string copySeperator = TargetEntity.Attributes.Contains("mtccp_copyseperator") ? TargetEntity.GetAttributeValue<string>("mtccp_copyseperator") : "_";

                    bool copystringprefix = TargetEntity.Attributes.Contains("mtccp_copystringprefix") ? TargetEntity.GetAttributeValue<bool>("mtccp_copystringprefix") : false;
                    if (copystringprefix)
                    {
                        ent[entityPrimaryAttributeName] = copyString + copySeperator + name;
                        // Product numbers get the same marker. In the suffix branch the string and
                        // separator are appended in the order copy string then separator, so
                        // "P100" becomes "P100Copy_" with defaults.
                        if (ent.LogicalName.ToLower() == "product" && ent.Attributes.Contains("productnumber"))
                        { ent.Attributes["productnumber"] = copyString + copySeperator + ent.Attributes["productnumber"].ToString(); }
                    }
                    else
                    {
                        ent[entityPrimaryAttributeName] = name + copySeperator + copyString;
                        if (ent.LogicalName.ToLower() == "product" && ent.Attributes.Contains("productnumber"))
                        { ent.Attributes["productnumber"] = ent.Attributes["productnumber"].ToString() + copyString + copySeperator; }
                    }
                }

                // Removing ownerid leaves the choice of owner for the copy to the platform's
                // default on Create.
                if (ent.Attributes.Contains("ownerid"))
                {
                    TracingService.Trace("OwnerId::" + ((EntityReference)(ent["ownerid"])).Id);
                    ownerid = ((EntityReference)ent.Attributes["ownerid"]).Id;
                    ent.Attributes.Remove("ownerid");
                }

                // State and status are taken off the copy so it is created in its default state
                // rather than the source's.
                if (ent.Attributes.Contains("statecode"))
                {
                    TracingService.Trace("statecode::" + ((OptionSetValue)(ent["statecode"])).Value);
                    statecode = ((OptionSetValue)ent.Attributes["statecode"]).Value;
                    ent.Attributes.Remove("statecode");
                }

                if (ent.Attributes.Contains("statuscode"))
                {
                    TracingService.Trace("statuscode::" + ((OptionSetValue)(ent["statuscode"])).Value);
                    statuscode = ((OptionSetValue)ent.Attributes["statuscode"]).Value;
                    ent.Attributes.Remove("statuscode");
                }

                // Last names get their own marker, independent of the primary-name rename. The
                // separator here is always "_", not mtccp_copyseperator, so "Smith" becomes
                // "Smith_Copy" when no copy string is set.
                if (ent.Attributes.Contains("lastname"))
                {
                    TracingService.Trace("LastName::" + ent["lastname"]);
                    string lastname = ent.GetAttributeValue<string>("lastname");
                    ent.Attributes.Remove("lastname");
                    bool copystringprefix = TargetEntity.Attributes.Contains("mtccp_copystringprefix") ? TargetEntity.GetAttributeValue<bool>("mtccp_copystringprefix") : false;

                    if (copystringprefix && TargetEntity.Attributes.Contains("mtccp_copystring"))
                    { ent["lastname"] = TargetEntity.Attributes["mtccp_copystring"].ToString() + "_" + lastname; }
                    else if (!copystringprefix && TargetEntity.Attributes.Contains("mtccp_copystring"))
                    { ent["lastname"] = lastname + "_" + TargetEntity.Attributes["mtccp_copystring"].ToString(); }
                    else if (!TargetEntity.Attributes.Contains("mtccp_copystring"))
                    { ent["lastname"] = lastname + "_Copy"; }
                }

                // Semicolon-separated attribute names from the settings record; each listed
                // attribute present on the source is dropped from the copy, and blank entries are
                // ignored.
                string excludeattributes = TargetEntity.Attributes.Contains("mtccp_excludeattributes") ? TargetEntity.GetAttributeValue<string>("mtccp_excludeattributes") : "";
                string[] excludeattributesArr = (excludeattributes).Split(';');
                if (excludeattributesArr.Count() > 0)
                {
                    for (int i = 0; i < excludeattributesArr.Count(); i++)
                    {
                        if (!string.IsNullOrEmpty(excludeattributesArr[i]))
                        {
                            if (ent.Attributes.Contains(excludeattributesArr[i]))
                            {
                                ent.Attributes.Remove(excludeattributesArr[i]);
                            }
                        }
                    }
                }

                // Iterates a snapshot because the loop removes and replaces attributes; changing
                // the live collection while enumerating it would throw.
                KeyValuePair<string, object>[] kvpArr = ent.Attributes.ToArray();
                foreach (KeyValuePair<string, object> attributes in kvpArr)
                {
                    // Drops audit, state, process, numbering and address-id fields and the primary
                    // key (entity name + "id"), so the platform assigns fresh values on Create.
                    // Removal uses the lower-cased key.
                    if (attributes.Key.ToLower() == "createdby" || attributes.Key.ToLower() == "createdon" || attributes.Key.ToLower() == "overriddencreatedon"
                        || attributes.Key.ToLower() == "statecode" || attributes.Key.ToLower() == "statuscode" || attributes.Key.ToLower() == "modifiedby"
                        || attributes.Key.ToLower() == "owningbusinessunit" || attributes.Key.ToLower() == ent.LogicalName + "id" || attributes.Key.ToLower() == "activityid"
                        || attributes.Key.ToLower() == "processid" || attributes.Key.ToLower() == "stageid" || attributes.Key.ToLower() == "ticketnumber"
                        || attributes.Key.ToLower() == "exchangerate" || attributes.Key.ToLower() == "importsequencenumber" || attributes.Key.ToLower() == "closeprobability"
                        || attributes.Key.ToLower() == "timezoneruleversionnumber" || attributes.Key.ToLower() == "address1_addressid" || attributes.Key.ToLower() == "address2_addressid"
                        || attributes.Key.ToLower() == "address3_addressid")
                        ent.Attributes.Remove(attributes.Key.ToLower());

                    //Rebuilds any attached activity parties, pointing them at the new parent record where they referenced the old one.
                    if (attributes.Value.GetType().Name.ToLower() == "entitycollection")
                    {
                        // Each party is rebuilt as a fresh activityparty holding only its party or
                        // address. A party without partyid keeps only addressused.
                        EntityCollection newCol = new EntityCollection();
                        EntityCollection oldCol = (EntityCollection)ent.Attributes[attributes.Key.ToLower()];
                        foreach (Entity oldE in oldCol.Entities)
                        {
                            Entity newE = new Entity("activityparty");
                            if (!oldE.Contains("partyid"))
                                newE["addressused"] = oldE["addressused"];
                            else if (ParentOldRecordId == ((EntityReference)oldE["partyid"]).Id)
                            {
                                EntityReference entRef = (EntityReference)oldE["partyid"];
                                // Reuses the source party's reference object and changes only its
                                // Id, so it keeps its logical name while pointing at the new
                                // parent.
                                entRef.Id = ParentCreatedRecordId;
                                newE["partyid"] = entRef;
                            }
                            else
                                newE["partyid"] = oldE["partyid"];

                            newCol.Entities.Add(newE);
                        }
                        ent.Attributes.Remove(attributes.Key.ToLower());
                        ent.Attributes[attributes.Key.ToLower()] = newCol;
                    }

                    // For child copies, any other lookup that points at the old parent is
                    // redirected to the new parent, typed as ParentRecLogicalname. For top-level
                    // copies ParentCreatedRecordId is empty, so no lookup changes.
                    if (attributes.Value.GetType().Name.ToLower() == "entityreference" && ParentCreatedRecordId != Guid.Empty && (attributes.Key.ToLower() != RelatedEntityAttributeName))
                    {
                        if (ParentOldRecordId == ((EntityReference)attributes.Value).Id)
                        {
                            ent.Attributes.Remove(attributes.Key.ToLower());
                            ent.Attributes[attributes.Key.ToLower()] = new EntityReference(ParentRecLogicalname, ParentCreatedRecordId);
                        }
                    }
                    else if (attributes.Value.GetType().Name.ToLower() == "entityreference" && ParentCreatedRecordId != Guid.Empty && attributes.Key.ToLower() == RelatedEntityAttributeName)
                    {
                        if (ent.Attributes.Contains(RelatedEntityAttributeName))
                        {
                            ent.Attributes.Remove(RelatedEntityAttributeName);
                            ent.Attributes[RelatedEntityAttributeName] = new EntityReference(ParentRecLogicalname, ParentCreatedRecordId);
                        }
                    }
                }

                // Clearing the id makes Create generate a new key rather than reuse the source's.
                ent.Id = Guid.Empty;

                //Creates Duplicate Record of source record
                try
                {
                    CreatedID = service.Create(ent);

                    if (getnotesrecords.Count != 0)
                    {
                        foreach (Entity note in getnotesrecords)
                        {
                            // Unlinks each note from the source and drops its key, so a new note
                            // is created and attached to the copy below.
                            note.Attributes.Remove("objectid");
                            note.Attributes.Remove("annotationid");

                            // Note subjects are renamed with the same "_"-joined rule as last
                            // names, for example "Call" becomes "Call_Copy" by default.
                            if (note.Attributes.Contains("subject"))
                            {
                                string name = note.GetAttributeValue<string>("subject");
                                note.Attributes.Remove("subject");

                                bool copystringprefix = TargetEntity.Attributes.Contains("mtccp_copystringprefix") ? TargetEntity.GetAttributeValue<bool>("mtccp_copystringprefix") : false;
                                if (copystringprefix && TargetEntity.Attributes.Contains("mtccp_copystring"))
                                { note["subject"] = TargetEntity.Attributes["mtccp_copystring"].ToString() + "_" + name; }
                                else if (!copystringprefix && TargetEntity.Attributes.Contains("mtccp_copystring"))
                                { note["subject"] = name + "_" + TargetEntity.Attributes["mtccp_copystring"].ToString(); }
                                else if (!TargetEntity.Attributes.Contains("mtccp_copystring"))
                                { note["subject"] = name + "_Copy"; }

                            }

                            // Same field exclusions as the main record, plus ownerid, so each note
                            // copy takes the default owner.
                            KeyValuePair<string, object>[] kvpArrNotes = note.Attributes.ToArray();
                            foreach (KeyValuePair<string, object> attributes1 in kvpArrNotes)
                            {
                                if (attributes1.Key.ToLower() == "createdby" || attributes1.Key.ToLower() == "createdon" || attributes1.Key.ToLower() == "overriddencreatedon"
                                    || attributes1.Key.ToLower() == "statecode" || attributes1.Key.ToLower() == "statuscode" || attributes1.Key.ToLower() == "modifiedby"
                                    || attributes1.Key.ToLower() == "owningbusinessunit" || attributes1.Key.ToLower() == "ownerid" || attributes1.Key.ToLower() == ent.LogicalName + "id" || attributes1.Key.ToLower() == "activityid"
                                    || attributes1.Key.ToLower() == "processid" || attributes1.Key.ToLower() == "stageid" || attributes1.Key.ToLower() == "ticketnumber"
                                    || attributes1.Key.ToLower() == "exchangerate" || attributes1.Key.ToLower() == "importsequencenumber" || attributes1.Key.ToLower() == "closeprobability"
                                    || attributes1.Key.ToLower() == "timezoneruleversionnumber" || attributes1.Key.ToLower() == "address1_addressid" || attributes1.Key.ToLower() == "address2_addressid"
                                    || attributes1.Key.ToLower() == "address3_addressid")
                                    note.Attributes.Remove(attributes1.Key.ToLower());
                            }

                            note.Id = Guid.Empty;
                            // Attaches the note to the copy through its entity name and the id
                            // just returned by Create.
                            note.Attributes["objectid"] = new EntityReference(ent.LogicalName, CreatedID);
                            service.Create(note);
                        }
                    }

                }
                catch (Exception exG)
                {
                    // Only the message is kept. The outer catch wraps this exception once more
                    // with the same text.
                    TracingService.Trace("Error: " + exG.Message);
                    throw new InvalidPluginExecutionException(exG.Message);
                }

            }
            catch (Exception ex)
            {
                TracingService.Trace("Error: " + ex.Message);
                throw new InvalidPluginExecutionException(ex.Message);
            }

            TracingService.Trace("new record id:" + CreatedID);
            return CreatedID;
        }

        /// <summary>
        /// Returns every note (annotation) whose objectid is the given record, with all columns, or
        /// an empty list when there are none. It never returns null.
        /// </summary>
        public static List<Entity> getNotes(IOrganizationService service, Guid ID)
        {
            //Retrieve the list of Notes

            List<Entity> lstNotes = new List<Entity>();

            QueryExpression QueryNotes = new QueryExpression();

            QueryNotes.EntityName = "annotation";

            QueryNotes.ColumnSet = new ColumnSet(true);

            ConditionExpression ConditionNotesCondOb = new ConditionExpression("objectid", ConditionOperator.Equal, ID);

            FilterExpression FilterNotes = new FilterExpression();
            FilterNotes.Conditions.Add(ConditionNotesCondOb);

            QueryNotes.Criteria = FilterNotes;

            RetrieveMultipleRequest req = new RetrieveMultipleRequest();
            req.Query = QueryNotes;
            RetrieveMultipleResponse resp = (RetrieveMultipleResponse)service.Execute(req);

            if (resp.EntityCollection.Entities.Count != 0)
            {
                foreach (Entity entitys in resp.EntityCollection.Entities)
                {
                    lstNotes.Add(entitys);
                }
                return lstNotes;
            }
            else
            {
                return new List<Entity>();
            }
        }

        /// <summary>
        /// Builds a query for the records on the far side of a many-to-many relationship that are
        /// joined to RecordId. The query links the far entity to the intersect entity named
        /// relationShipName, and then to the near entity filtered by RecordId. The far side is
        /// RelatedEntity when PrimaryEntity equals EntityLogicalName, otherwise PrimaryEntity.
        /// Primary keys are assumed to be entity name + "id".
        /// </summary>
        public static List<Entity> GetNNRelatedRecords(string PrimaryEntity, string PrimaryEntityIntersect, string RelatedEntity, string RelatedEntityIntersect, string EntityLogicalName, Guid ParentEntityId, string relationShipName, IOrganizationService service, Guid RecordId)
        {
            List<Entity> lstRelatedRecords = new List<Entity>();

            QueryExpression query = new QueryExpression();

            if (PrimaryEntity == EntityLogicalName)
                query.EntityName = RelatedEntity;
            else
                query.EntityName = PrimaryEntity;

            query.ColumnSet = new ColumnSet(true);

            // First join goes from the far entity's key to its column on the intersect entity.
            LinkEntity intersectLink = new LinkEntity();
            if (PrimaryEntity == EntityLogicalName)
            {
                intersectLink.LinkFromEntityName = RelatedEntity;
                intersectLink.LinkFromAttributeName = RelatedEntity + "id";
                intersectLink.LinkToAttributeName = RelatedEntityIntersect;
            }
            else
            {
                intersectLink.LinkFromEntityName = PrimaryEntity;
                intersectLink.LinkFromAttributeName = PrimaryEntity + "id";
                intersectLink.LinkToAttributeName = PrimaryEntityIntersect;
            }
            intersectLink.LinkToEntityName = relationShipName;

            // Second join goes from the intersect entity to the near entity and carries the
            // RecordId filter, so only rows linked to that record survive.
            LinkEntity recordLink = new LinkEntity();
            recordLink.LinkFromEntityName = relationShipName;
            if (PrimaryEntity == EntityLogicalName)
            {
                recordLink.LinkFromAttributeName = PrimaryEntityIntersect;
                recordLink.LinkToEntityName = PrimaryEntity;
                recordLink.LinkToAttributeName = PrimaryEntity + "id";

                ConditionExpression condi = new ConditionExpression(PrimaryEntity + "id", ConditionOperator.Equal, RecordId);
                recordLink.LinkCriteria = new FilterExpression();
                recordLink.LinkCriteria.Conditions.Add(condi);
            }
            else
            {
                recordLink.LinkFromAttributeName = RelatedEntityIntersect;
                recordLink.LinkToEntityName = RelatedEntity;
                recordLink.LinkToAttributeName = RelatedEntity + "id";

                ConditionExpression condi = new ConditionExpression(RelatedEntity + "id", ConditionOperator.Equal, RecordId);
                recordLink.LinkCriteria = new FilterExpression();
                recordLink.LinkCriteria.Conditions.Add(condi);
            }
            intersectLink.LinkEntities.Add(recordLink);

            query.LinkEntities.Add(intersectLink);

            EntityCollection coll = service.RetrieveMultiple(query);

            if (coll.Entities.Count > 0)
            {
                foreach (Entity entitys in coll.Entities)
                {
                    lstRelatedRecords.Add(entitys);
                }
            }
            return lstRelatedRecords;
        }

        /// <summary>
        /// Returns the first licensing record with the fixed name, or null when none exists.
        /// </summary>
        private Entity getLicensingRecord(IOrganizationService _orgService)
        {
            QueryExpression cQuery = new QueryExpression
            {
                EntityName = "lantebex_licensing",
                ColumnSet = new ColumnSet(true),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                   new ConditionExpression
                   {
                        AttributeName = "lantebex_name", Operator = ConditionOperator.Equal,
                        Values = {"lantebex_copyrecordset"}
                   }
                    }
                }
            };

            EntityCollection entC = _orgService.RetrieveMultiple(cQuery);
            if (entC != null && entC.Entities.Count > 0) { return entC.Entities[0]; }

            return null;
        }

        /// <summary>
        /// Counts system users by retrieving only their id column; it returns 0 if the collection
        /// is null.
        /// </summary>
        private int getUserCount(IOrganizationService _orgService)
        {
            QueryExpression uQuery = new QueryExpression
            {
                EntityName = CommonAttributes.SYSTEMUSER,
                ColumnSet = new ColumnSet(CommonAttributes.SYSTEMUSER + CommonAttributes.ID)
            };

            EntityCollection entC = _orgService.RetrieveMultiple(uQuery);
            if (entC != null) { return entC.Entities.Count; }

            return 0;
        }

        /// <summary>
        /// Throws when the licensing record, its key or its licensed-user count is missing. Keys
        /// longer than 15 characters skip the user-count test. Shorter keys also require the
        /// licensed count to be at least the number of users. A key passes if validateSerial
        /// accepts it, or if its Decrypt form equals the SerialKeyGenerator result. Both tests use
        /// the organisation name with the licensing record's name appended, lower-cased.
        /// </summary>
        private bool checkLicense(IOrganizationService _orgService, string _orgName)
        {
            try
            {
                OrganizationServiceContext moniCRM = new OrganizationServiceContext(_orgService);
                Entity licensing = getLicensingRecord(_orgService);
                int usersCount = this.getUserCount(_orgService);

                if (licensing != null && licensing.Contains("lantebex_licensekey") && licensing["lantebex_licensekey"] != null && licensing["lantebex_licensekey"].ToString() != string.Empty && licensing["lantebex_licensedusers"] != null)
                {
                    int licensedUsers = Convert.ToInt32(licensing["lantebex_licensedusers"].ToString());
                    _orgName += licensing["lantebex_name"].ToString();
                    string serialKey = licensing["lantebex_licensekey"].ToString();
                    if (serialKey.Length > 15)
                    {
                        return (validateSerial(serialKey, _orgName.ToLower()) || Decrypt(serialKey) == SerialKeyGenerator(_orgName.ToLower(), licensedUsers.ToString()));
                    }
                    else if (licensedUsers >= usersCount)
                    {
                        return (validateSerial(serialKey, _orgName.ToLower()) || Decrypt(serialKey) == SerialKeyGenerator(_orgName.ToLower(), licensedUsers.ToString()));
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    throw new Exception("License Key required for Copy Record Set, Contact LANTEBEX");
                }
            }
            catch (Exception e)
            {
                // Every failure, including the missing-key message, leaves this method as a plain
                // Exception carrying the original message.
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// Checks a dashed hex key against the company name and an embedded expiry date. Dashes are
        /// removed and hex pairs become characters, which are XORed with a fixed key string.
        /// Non-zero characters are then collected up to nine places from the end. The last eight
        /// collected characters are read as month, day and four-digit year. The text before them
        /// must equal the company name. Any exception returns false.
        /// </summary>
        private static bool validateSerial(string strSerialNumber, string strCompanyName)
        {
            try
            {
                string strSerialNumber1 = strSerialNumber.Trim();
                string newKey = "";

                //Split Serial Number into Pieces and Create Binary from DEC Values
                string[] splitSrln = strSerialNumber1.Split('-');
                string SrlnInDec = "";
                for (int i = 0; i < splitSrln.Length; i++) SrlnInDec = SrlnInDec + splitSrln[i];
                string strSerialNumber2 = HexToDecimal(SrlnInDec);

                //Setup new Encryption Key Using Exclusive Or Logic
                string Key = "lkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewq";
                char[] tempArr = strSerialNumber2.ToCharArray();
                char[] encryptArr = Key.ToCharArray();
                char[] realArr = new char[SrlnInDec.Length];
                string strDate = "";
                for (int i = 0; i < strSerialNumber2.Length; i++)
                {
                    // realArr is sized from the hex text, which is twice the length of the decoded
                    // string, so its unused tail stays zero and is skipped by the non-zero test
                    // below.
                    realArr[i] = Convert.ToChar(Convert.ToInt32(tempArr[i]) ^ Convert.ToInt32(encryptArr[i]));
                }

                //Extract CompanyName that is 10 Characters from the end of array
                for (int i = 0; i < realArr.Length - 9; i++)
                {
                    if (realArr[i] != 0)
                        newKey = newKey + realArr[i];
                }
                if (newKey != "")
                {
                    strDate = newKey.Substring(0, newKey.Length - 8);
                    DateTime dtExpiration = new DateTime(Convert.ToInt32(newKey.Substring(newKey.Length - 4)), Convert.ToInt32(newKey.Substring(newKey.Length - 8, 2)), Convert.ToInt32(newKey.Substring(newKey.Length - 6, 2)));
                    // Whole days until expiry, counted from today's local date; an expiry date of
                    // today still passes.
                    double daysLeft = (dtExpiration - DateTime.Now.Date).Days;

                    // If key compare returns less than 0 it is expired False
                    if (daysLeft < 0)
                    {
                        return false;
                    }
                }
                //If Serial Key does not match Return False
                if (strDate != strCompanyName)
                {
                    return false;
                }

                //Return True
                return true;
            }
            catch
            {
                //Something Went Wrong
                return false;
            }
        }

        /// <summary>
        /// Turns each pair of hex digits into one character with that code; for example "3031"
        /// gives the characters with codes 48 and 49. A final unpaired digit is dropped.
        /// </summary>
        private static string HexToDecimal(string srln)
        {
            string result = "";
            while (srln.Length > 1)
            {
                result = result + Convert.ToChar(Convert.ToUInt32(srln.Substring(0, 2), 16));
                srln = srln.Substring(2, srln.Length - 2);
            }
            return result;
        }

        /// <summary>
        /// Shifts every character code down by 19, undoing Encrypt's shift up by 19.
        /// </summary>
        private static string Decrypt(string Text)
        {
            try
            {

                char[] dc = Text.ToCharArray();

                Text = "";

                for (int i = 0; i < dc.Length; i++)
                {
                    dc[i] -= (char)19;
                    Text += dc[i];
                }

                return Text;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string Encrypt(string TextToEncrypt)
        {
            try
            {
                char[] ec = TextToEncrypt.ToCharArray();

                TextToEncrypt = "";

                for (int i = 0; i < ec.Length; i++)
                {
                    ec[i] += (char)19;
                    TextToEncrypt += ec[i];
                }
                return TextToEncrypt;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a key from the user count and organisation name. It adds users to a fixed base
        /// and writes the sum as six hex digits split after the third, then appends four characters
        /// from the name's character-code total. Users "10" gives 565, "000235", so the key starts
        /// "000-235-". A non-numeric users string is caught and gives an empty key.
        /// </summary>
        private static string SerialKeyGenerator(string selOrgName, string users)
        {
            string EncKey = "";

            try
            {
                //Calculate the License Key
                int PEA = 500 + 55;
                PEA += int.Parse(users.Trim() != string.Empty ? users : "0");

                //Create a company verification key from the sum of the characters of the Company Name
                string wrd = selOrgName;
                char[] prefix = new char[wrd.Length];
                wrd.CopyTo(0, prefix, 0, wrd.Length);
                int ttl = 0;
                foreach (char l in prefix)
                {
                    ttl += l;
                }

                char[] companyKey = new char[4];
                // Each character is a remainder of the code total shifted into a character range.
                // A total of 100 gives '9', '1', 'A' and '0'.
                companyKey[0] = (char)((ttl % 13) + 48);
                companyKey[1] = (char)((ttl % 3) + 48);
                companyKey[2] = (char)((ttl % 10) + 65);
                companyKey[3] = (char)((ttl % 4) + 48);
                string compKey = new string(companyKey);

                //Create Hex for Total Number of User Allowed and append with the company check
                string Hexnumber = DecimalToBase(PEA, 16, 6);// converst a decimal number to hex number

                Hexnumber = Hexnumber.Insert(3, "#");
                string[] hexPieces = Hexnumber.Split('#');
                EncKey = hexPieces[0] + "-" + hexPieces[1] + "-" + compKey;

            }
            catch (Exception) { }

            return EncKey;
        }

        /// <summary>
        /// Writes iDec in the given base into MaxSize slots, filling from the right, so the result
        /// is zero-padded: 565 in base 16 gives "000235". Zero or negative input gives all zeros. A
        /// value needing more than MaxSize digits overruns the array, and the caught exception
        /// returns an empty string.
        /// </summary>
        private static string DecimalToBase(int iDec, int numbase, int MaxSize) // Converts decimal number to hex
        {
            string Hexnumber = "";

            try
            {
                char[] digit = new char[6] { 'A', 'B', 'C', 'D', 'E', 'F' };

                int[] HexNumberValue = new int[6] { 10, 11, 12, 13, 14, 15 };
                int[] NumberValue = new int[6] { 0, 1, 2, 3, 4, 5 };

                int[] output = new int[MaxSize];
                int i = MaxSize;

                while (iDec > 0)
                {
                    int j = iDec % numbase;
                    output[--i] = j;
                    iDec /= numbase;
                }

                // Digits 10 to 15 are mapped to 'A' to 'F' by taking the value modulo 10 as an
                // index into the digit array.
                for (int k = 0; k < output.Length; k++) if (output.GetValue(k) is int && (int)output.GetValue(k) >= 10) Hexnumber = Hexnumber + digit[(int)output.GetValue(k) % 10]; else Hexnumber = Hexnumber + output.GetValue(k);
            }
            catch (Exception) { }

            return (Hexnumber);
        }
    }
}
