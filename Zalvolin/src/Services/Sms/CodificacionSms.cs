/*
 * SMS character encodings: the GSM 7-bit alphabet or UCS-2.
 */
namespace Zalvolin.Services.Sms;

public enum CodificacionSms { Gsm7, Ucs2 }
