/*
 * Languages a start request can name; a missing language becomes de_DE.
 */
namespace GarreMex.Payment;

public enum Languages
{
    de_DE,
    en_US,
    nl_NL,
    es_ES,
    fr_FR,
}
