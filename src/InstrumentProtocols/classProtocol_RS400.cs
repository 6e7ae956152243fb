namespace InstrumentProtocols
{
    /// <summary>
    /// RS400, a densitometric press console: the protocol of the RS800, with reading frames of densities only.
    /// </summary>
    class Protocol_RS400 : Protocol_RS800
    {
        /// <summary>
        /// Densities only, with no LAB and no remission, so each frame carries 11 data bytes
        /// instead of 79.
        /// </summary>
        protected override int GetReadingFrame(int _id, ref byte[] _cmd)
        {
            return GetCommandPatch(_id, ref _cmd);
        }
    }
}
