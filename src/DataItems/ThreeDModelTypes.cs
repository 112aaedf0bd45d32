namespace AIDesktopTools.DataItems
{
    // 3D模型类型定义类
    public class ThreeDModelTypes
    {
        // 使用 Replicate 平台生成 3D 模型
        public const string RelicateMesh = "RelicateMesh";

        /// <summary>
        /// Each type pairs with a ...Title constant for display; the type value is what
        /// HistoryModelItem compares against.
        /// </summary>
        public const string RelicateMeshTitle = "3DMesh";

        // 使用 Tripo3D API 生成 3D 模型
        public const string Tripo3D = "Tripo3D";

        /// <summary>
        /// HistoryModelItem derives previews by type: Tripo3D, Runpod, FalTrellis and SamBody use
        /// name.png.
        /// </summary>
        public const string Tripo3DTitle = "Tripo3D";

        // 使用 Stable Fast 3D 模型生成 3D 模型
        public const string StableFast3D = "StableFast3D";

        /// <summary>
        /// RelicateMesh and StableFast3D look for a _thumb.png then .png after the full file name.
        /// </summary>
        public const string StableFast3DTitle = "StableFast3D";

        // 使用 Runpod Hunyuan 模型生成 3D 模型
        public const string Runpod = "Runpod";

        public const string RunpodTitle = "Runpod";

        // 使用 SAM 模型生成 3D 模型
        public const string SamBody = "SamBody";

        public const string SamBodyTitle = "SAM-Body";

        // 使用 FAL AI 的 Trellis 服务生成 3D 模型
        public const string FalTrellis = "FalTrellis";

        public const string FalTrellisTitle = "Trellis3D";

        // 使用多模型生成 3D 模型
        public const string MultiObjects = "MultiObjects";

        /// <summary>
        /// MultiObjects gets no preview path in HistoryModelItem.
        /// </summary>
        public const string MultiObjectsTitle = "Multi-Objects";
    }
}
