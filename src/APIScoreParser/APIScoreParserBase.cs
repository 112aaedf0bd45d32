/*
 * Empty base class for score parsers; it adds no state or behavior.
 */
namespace AIDesktopTools.APIScoreParser
{
    public class APIScoreParserBase
    {
        public APIScoreParserBase()
        {
        }
    }
}
