/*
 * Enumerations whose numeric values are the integers Utils converts to and from; the view types
 * select the six name formats in GetVyName.
 */
using System;

namespace Cydemex.TalroZa.Server.Acl
{
    public enum CydemexVyTyp : int
    {
        AnvVy0,
        AnvVy1,
        AnvVy,
        AnvVyAP0,
        AnvVyAP1,
        AnvVyAP
    }

    public enum CydemexBehorighetsTyp : int
    {
        Detaljerad  = -1,
        Ingen       = 0,
        Las         = 1,
        Skriv       = 2
    }

    public enum CydemexNyckelBegreppsTyp : int
    {
        Lista = 0,
        Intervall = 1
    }
    public enum CydemexVyCreationType : int
    {
        Single = 0,
        Multi = 1
    }


}
