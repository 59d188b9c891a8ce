/*
 * Collects seven string constants that all share the mtccp_ prefix, so every use of these keys
 * shares one spelling.
 */
namespace CopyRecordSetSettings
{
    internal  class CopyRecordSetSettingsAttributes
    {
          internal const string ENTITYNAME = "mtccp_copyrecordsetsettings";
          internal const string ENTITYLOGICALNAME = "mtccp_entitylogicalname";
          internal const string ONETONRELATION = "mtccp_1n";
          internal const string NTONRELATION ="mtccp_nn";
          internal const string COPYRECORDS = "mtccp_copyrecords";
          internal const string RECORDIDS = "mtccp_recordids";
          internal const string COPIEDID = "mtccp_copiedid";
     }
}
