/*
 * Looks up one unit price and one discount rate for an article variant and an account through the
 * Sage Wawi price functions. The sales path passes the account's price flag and the document date;
 * the purchase path uses neither. Results come back through the ref parameters; the other ref
 * locals are scratch values and are discarded.
 */
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.Basic;
using System;

namespace LordeTix.cyvaro.SageAPI
{
    internal class BelegHelper : ContextObject
    {
        public BelegHelper(Context context) : base(context)
        {

        }

        public void GetVKEinzelpreis(bool vk, string artikelnummer, int auspraegungID, string kto, DateTime? belegdatum, decimal menge, ref decimal einzelpreis, ref decimal rabatt)
        {
            int vkID = 0;
            string einzelpreisAnzeigeregel = String.Empty;
            bool istTagespreisUngueltig = false;
            short rundungEP = 0;
            bool kunde = false;
            bool preiskennzeichen = false;

            // When the account is not found, the price flag stays false.
            var kkItem = SageMandant.MainDevice.Entities.Kontokorrent.GetItem(kto, SageMandantID);
            if (kkItem != null)
            {
                preiskennzeichen = kkItem.Preiskennzeichen;
            }
            belegdatum = belegdatum.AsDate();
            if (vk)
            {
                Preise.GetVKEinzelpreis(SageMandant, artikelnummer, auspraegungID, kto, belegdatum.Value, menge, ref einzelpreis, ref vkID, ref einzelpreisAnzeigeregel, preiskennzeichen, ref istTagespreisUngueltig, ref rundungEP);
                Preise.GetVKRabattsatz(SageMandant, artikelnummer, auspraegungID, kto, belegdatum.Value, menge, ref rabatt, ref vkID, ref kunde);
            }
            else
            {
                // The purchase lookup fills both price and discount in one call.
                Sagede.OfficeLine.Wawi.Basic.Preise.GetEKEinzelpreis(SageMandant, artikelnummer, auspraegungID, kto, menge, ref einzelpreis, ref rabatt, ref vkID);
            }
        }
    }
}
