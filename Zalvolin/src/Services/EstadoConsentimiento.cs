/*
 * Consent state: not recorded, granted or revoked.
 */
namespace Zalvolin.Services;

public enum EstadoConsentimiento { NoConsta, Otorgado, Revocado }
