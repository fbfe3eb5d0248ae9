using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Zalvoro.V2.Tia.Ponte
{
    /// <summary>
    /// Finestre di dialogo che TIA apre da solo: avvisi e conferme. Gli avvisi si
    /// annotano e si dichiarano gestiti; le conferme si rifiutano quando c'e' una
    /// scelta di rifiuto. Tutto resta in Viste.
    /// </summary>
    internal sealed class Finestre : IDisposable
    {
        private readonly Api _api;
        private readonly object _portale;
        private Delegate _conferma;
        private Delegate _avviso;

        public IReadOnlyList<string> Viste { get { return _viste; } }
        private readonly List<string> _viste = new List<string>();

        public Finestre(Api api, object portale)
        {
            _api = api;
            _portale = portale;
            _conferma = Aggancia("Confirmation", Rispondi);
            _avviso   = Aggancia("Notification", Annota);
        }

        private Delegate Aggancia(string evento, Action<object> gestore)
        {
            var ev = _portale.GetType().GetEvent(evento);
            if (ev == null) return null;

            var parametri = ev.EventHandlerType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var corpo = Expression.Invoke(Expression.Constant(gestore),
                                          Expression.Convert(parametri[parametri.Length - 1], typeof(object)));
            var aggancio = Expression.Lambda(ev.EventHandlerType, corpo, parametri).Compile();
            ev.AddEventHandler(_portale, aggancio);
            return aggancio;
        }

        private void Annota(object args)
        {
            _viste.Add("avviso: " + Api.Testo(args, "Caption") + " — "
                       + Api.Testo(args, "Text") + " " + Api.Testo(args, "DetailText"));
            // Un avviso non ha risposta: lo si dichiara gestito.
            try { args.GetType().GetProperty("IsHandled").SetValue(args, true); }
            catch (Exception) { /* se proprio non ci riesce, resta da vedere in Viste */ }
        }

        private void Rispondi(object args)
        {
            string caption = Api.Testo(args, "Caption");
            string testo   = Api.Testo(args, "Text");
            string d       = Api.Testo(args, "DetailText");
            object scelte  = Api.Prop(args, "Choices");

            object rifiuta = PrimaCheRifiuta(scelte);
            if (rifiuta == null)
            {
                _viste.Add("conferma NON gestita (nessuna scelta di rifiuto): "
                           + caption + " — " + testo + " " + d);
                return;
            }

            try
            {
                args.GetType().GetProperty("Result").SetValue(args, rifiuta);
                args.GetType().GetProperty("IsHandled").SetValue(args, true);
                _viste.Add("conferma RIFIUTATA (" + rifiuta + "): "
                           + caption + " — " + testo + " " + d);
            }
            catch (Exception e)
            {
                _viste.Add("conferma non rispondibile (" + e.GetBaseException().Message + "): "
                           + caption + " — " + testo);
            }
        }

        // Rifiuta se si puo', nell'ordine No, Cancel, Abort, NoToAll; altrimenti
        // NON gestita. Mai Yes o YesToAll.
        private object PrimaCheRifiuta(object scelte)
        {
            if (scelte == null) return null;
            long valori;
            try { valori = Convert.ToInt64(scelte); } catch (Exception) { return null; }

            Type tScelte   = _api.Tipo("Siemens.Engineering.ConfirmationChoices");
            Type tRisultato = _api.Tipo("Siemens.Engineering.ConfirmationResult");
            foreach (string candidato in new[] { "No", "Cancel", "Abort", "NoToAll" })
            {
                object sc;
                try { sc = Enum.Parse(tScelte, candidato); } catch (Exception) { continue; }
                long bit = Convert.ToInt64(sc);
                if (bit != 0 && ((valori & bit) == bit || valori == bit))
                {
                    try { return Enum.Parse(tRisultato, candidato); }
                    catch (Exception) { continue; }
                }
            }
            return null;
        }

        public void Dispose()
        {
            try
            {
                if (_conferma != null) _portale.GetType().GetEvent("Confirmation").RemoveEventHandler(_portale, _conferma);
                if (_avviso   != null) _portale.GetType().GetEvent("Notification").RemoveEventHandler(_portale, _avviso);
            }
            catch (Exception) { }
            _conferma = null;
            _avviso = null;
        }
    }
}
