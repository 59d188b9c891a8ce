namespace CopyRecordSetSettings
{
    internal  class CopyRecordSetSettingsAttributes
    {
          internal const string ENTITYNAME = "norvilor_copyrecordsetsettings";
          internal const string ENTITYLOGICALNAME = "norvilor_entitylogicalname";
          internal const string ONETONRELATION = "norvilor_1n";
          internal const string NTONRELATION ="norvilor_nn";
          internal const string COPYRECORDS = "norvilor_copyrecords";
          internal const string RECORDIDS = "norvilor_recordids";
          internal const string COPIEDID = "norvilor_copiedid";
     }
}
