/*
 * Category keys; RoomSpaceDesign and SoftDesign are the type strings CloudExampleMaps.getExamples
 * recognises.
 */
namespace AIDesktopTools.DataItems
{
    public class CloudServiceTypes
    {
        public const string RoomSpaceDesign = "RoomSpaceDesign";
        public const string Text2Image = "Text2Image";
        public const string SoftDesign = "SoftDesign";
    }
}
