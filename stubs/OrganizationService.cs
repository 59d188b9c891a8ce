// Stand-in for the CRM server: an in-memory organization serving only the IOrganizationService calls that Copy Record Set makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
    public class OrganizationService : IOrganizationService
    {
        public readonly List<Entity> Records = new List<Entity>();
        readonly Dictionary<string, string> primaryNames = new Dictionary<string, string>();
        readonly Dictionary<string, OneToManyRelationshipMetadata> relationships = new Dictionary<string, OneToManyRelationshipMetadata>();

        public void AddEntity(string logicalName, string primaryNameAttribute)
        {
            primaryNames[logicalName] = primaryNameAttribute;
        }

        public void AddRelationship(string name, string referencedEntity, string referencingEntity, string referencingAttribute)
        {
            relationships[name] = new OneToManyRelationshipMetadata { ReferencedEntity = referencedEntity, ReferencingEntity = referencingEntity, ReferencingAttribute = referencingAttribute };
        }

        public Guid Create(Entity entity)
        {
            Entity stored = Copy(entity);
            if (stored.Id == Guid.Empty)
                stored.Id = Guid.NewGuid();
            stored[stored.LogicalName + "id"] = stored.Id;
            Records.Add(stored);
            return stored.Id;
        }

        /// <summary>
        /// Ignores the column set and returns every stored attribute, where CRM returns only the
        /// columns asked for.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id));
        }

        public void Update(Entity entity)
        {
            Entity stored = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in Copy(entity).Attributes)
                stored[attribute.Key] = attribute.Value;
        }

        /// <summary>
        /// Handles only QueryExpression; column sets, filter operators (conditions are always
        /// ANDed), nested filters and join operators are ignored, and any condition operator but
        /// Equal throws, where CRM supports them.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression q = (QueryExpression)query;
            List<Entity> found = Records.Where(r => r.LogicalName == q.EntityName && Matches(r, q.Criteria) && q.LinkEntities.All(l => Joins(r, l))).Select(Copy).ToList();
            return new EntityCollection(found) { EntityName = q.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;
            if (request is RetrieveMultipleRequest)
            {
                response = new RetrieveMultipleResponse();
                response.Results["EntityCollection"] = RetrieveMultiple(((RetrieveMultipleRequest)request).Query);
            }
            else if (request is RetrieveEntityRequest)
            {
                string logicalName = ((RetrieveEntityRequest)request).LogicalName;
                // Metadata carries only the logical and primary name, and an entity not added
                // through AddEntity throws KeyNotFoundException, unlike CRM, which returns full
                // metadata.
                EntityMetadata metadata = new EntityMetadata { LogicalName = logicalName };
                typeof(EntityMetadata).GetProperty("PrimaryNameAttribute").SetValue(metadata, primaryNames[logicalName]);
                response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = metadata;
            }
            else if (request is RetrieveRelationshipRequest)
            {
                response = new RetrieveRelationshipResponse();
                response.Results["RelationshipMetadata"] = relationships[((RetrieveRelationshipRequest)request).Name];
            }
            else
                throw new NotSupportedException(request.RequestName);
            return response;
        }

        /// <summary>
        /// These throw here, where CRM carries them out.
        /// </summary>
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        /// <summary>
        /// A missing record raises InvalidOperationException; CRM reports it as
        /// FaultException&lt;OrganizationServiceFault&gt;.
        /// </summary>
        Entity Find(string entityName, Guid id)
        {
            Entity found = Records.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id);
            if (found == null)
                throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
            return found;
        }

        bool Joins(Entity from, LinkEntity link)
        {
            object fromValue = from.Contains(link.LinkFromAttributeName) ? from[link.LinkFromAttributeName] : null;
            return Records.Any(to => to.LogicalName == link.LinkToEntityName && to.Contains(link.LinkToAttributeName) && Same(fromValue, to[link.LinkToAttributeName])
                && Matches(to, link.LinkCriteria) && link.LinkEntities.All(l => Joins(to, l)));
        }

        static bool Matches(Entity record, FilterExpression filter)
        {
            foreach (ConditionExpression condition in filter.Conditions)
            {
                if (condition.Operator != ConditionOperator.Equal)
                    throw new NotSupportedException(condition.Operator.ToString());
                if (!record.Contains(condition.AttributeName) || !Same(record[condition.AttributeName], condition.Values[0]))
                    return false;
            }
            return true;
        }

        // CRM compares a lookup, a Guid and a Guid written as a string by the id they hold.
        static bool Same(object a, object b)
        {
            return a != null && Equals(Key(a), Key(b));
        }

        static object Key(object value)
        {
            Guid id;
            if (value is EntityReference)
                return ((EntityReference)value).Id;
            if (value is string && Guid.TryParse((string)value, out id))
                return id;
            return value;
        }

        // Records cross the wire in CRM, so callers never share an object with the store.
        static Entity Copy(Entity entity)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(Entity));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, entity);
                stream.Position = 0;
                return (Entity)serializer.ReadObject(stream);
            }
        }
    }
}
