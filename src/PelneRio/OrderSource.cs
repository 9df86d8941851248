namespace PelneRio
{
    #region OrderSource
    ///<summary>
    ///The source of an Order
    ///</summary>
    public enum OrderSource
    {
        ///<summary>
        /// Unspecified
        ///</summary>
        Unknown = 0,
        /// <summary>
        /// Email
        /// </summary>
        Email = 1,
        /// <summary>
        /// File
        /// </summary>
        File = 2,
        /// <summary>
        /// Collective 2
        /// </summary>
        Collective2 = 3,
        /// <summary>
        /// TradeStation 2000
        /// </summary>
        TradeStation2000 = 4,
        /// <summary>
        /// TradeStation 8
        /// </summary>
        TradeStation8 = 5,
    }
    #endregion
}
