/*
 * Extension helpers that write mode bits into GGDTDParameters. Each reports the new values through
 * out parameters and returns the modified pars.
 */
using ApiService.Models.DataStructs;
using ApiService.Utility;

namespace ApiService.estensions
{
    public static class DtdExtensions
    {
        public static GGDTDParameters SetScheduleTo(this GGDTDParameters pars, out ushort onOff)
        {
            // 257 sets bits 0 and 8 and clears all other bits.
            pars.OnOff = 0b100000001;
            onOff = pars.OnOff;
            return pars;

        }
        public static GGDTDParameters SetManualTo(this GGDTDParameters pars, bool permanent, out ushort onOff, out ushort functioning)
        {
            // Writing 1 clears bit 8, the bit that SetScheduleTo sets.
            pars.OnOff = 1;
            onOff = pars.OnOff;
            pars.Functioning = (ushort)(permanent ? e_DTDFunctioning.manuale_fisso : e_DTDFunctioning.manuale_temporaneo);
            functioning = pars.Functioning;
            return pars;
        }
        public static GGDTDParameters SetOffOrDefrostTo(this GGDTDParameters pars, out ushort onOff)
        {
            // Clears only bit 0, so 257 becomes 256 and 1 becomes 0.
            pars.OnOff = (ushort)(pars.OnOff & (ushort.MaxValue - 1));
            onOff = pars.OnOff;
            return pars;

        }
        public static GGDTDParameters SetPreferenceTo(this GGDTDParameters pars, bool manualPermanent)
        {
            // Bit 5 (0x20) matches e_DTDPreferences.ModeManualPermanent5, and all other bits stay
            // unchanged.
            uint value = pars.ThermostatParams;
            //5
            if (manualPermanent)
                value |= (0x00000020);
            else value &= ~(0x00000020u);
            pars.ThermostatParams = value;
            return pars;

        }
    }
}
