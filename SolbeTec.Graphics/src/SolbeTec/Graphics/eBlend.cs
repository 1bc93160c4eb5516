namespace SolbeTec.Graphics
{
    public enum eBlend
    {
        /// <summary>
        /// Values start at 1, so a default zero eBlend matches no named factor.
        /// </summary>
        Zero = 1,
        One = 2,
        SrcColour = 3,
        InvSrcColour = 4,
        SrcAlpha = 5,
        InvSrcAlpha = 6,
        DestAlpha = 7,
        InvDestAlpha = 8,
        DestColour = 9,
        InvDestColour = 10,
        SrcAlphaSat = 11,
        BothSrcAlpha = 12,
        BothInvSrcAlpha = 13,
        BlendFactor = 14,
        InvBlendFactor = 15,
        SrcColour2 = 16,
        InvSrcColour2 = 17
    }

    /// <summary>
    /// The whole-draw blend modes the BLENDMODE render state takes (the wireframe overlay of vector
    /// shapes draws with the inverse multiply).
    /// </summary>
    public enum eBlendMode
    {
        MultiplyInverse = 1,
    }
}
