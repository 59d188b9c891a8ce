/*
 * Declares seven string keys whose values match the first seven constants of CommonAttributes, so
 * either copy can change alone.
 */
namespace CopyRecordSetSettings
{
	internal class TargetEntityAttributes
	{
		internal const string NAME = "name";
		internal const string LASTNAME = "lastname";
		internal const string OWNERID = "ownerid";
		internal const string STATECODE = "statecode";
		internal const string STATUSCODE = "statuscode";
		internal const string ADDRESS1ADDRESSID = "address1_addressid";
		internal const string ADDRESS2ADDRESSID = "address2_addressid";
	}
}
