/*
 * Holds lowercase string constants used as keys for common record values, so other code can refer
 * to them by constant rather than by repeated literals.
 */
namespace CopyRecordSetSettings
{
	internal class CommonAttributes
	{
		/// <summary>
		/// NAME through ADDRESS2ADDRESSID repeat the same values as TargetEntityAttributes, so
		/// editing one set does not change the other.
		/// </summary>
		internal const string NAME = "name";
		internal const string LASTNAME = "lastname";
		internal const string OWNERID = "ownerid";
		internal const string STATECODE = "statecode";
		internal const string STATUSCODE = "statuscode";
		internal const string ADDRESS1ADDRESSID = "address1_addressid";
		internal const string ADDRESS2ADDRESSID = "address2_addressid";
		internal const string ADDRESS3ADDRESSID = "address3_addressid";
		internal const string ID = "id";
        internal const string SYSTEMUSER = "systemuser";
        internal const string ACTIVITYID = "activityid";
        internal const string PROCESSID = "processid";
        internal const string STAGEID = "stageid";
        internal const string TICKETNUMBER = "ticketnumber";
        internal const string EXCHANGERATE = "exchangerate";
        internal const string IMPORTSEQUENCENUMBER = "importsequencenumber";
        internal const string CLOSEPROBABILITY = "closeprobability";
        internal const string TIMEZONERULEVERSIONNUMBER = "timezoneruleversionnumber";
    }
}
