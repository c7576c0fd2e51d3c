#!/usr/bin/env python3
"""
Sustituto local del servicio SOAP VERI*FACTU de la AEAT (entorno de pruebas), para las pruebas
y para probar el programa a mano sin salir de la máquina.

Sirve https://<host>:<puerto>/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP con TLS y
certificado de cliente obligatorio (emitido por alguna de las AC de --ca). Comprueba cada
registro (forma, NIF, huella y encadenamiento con el anterior del mismo emisor) y responde con
RespuestaRegFactuSistemaFacturacion (Correcto / AceptadoConErrores / Incorrecto, CSV y
TiempoEsperaEnvio) o con un Fault SOAP cuando el envío entero no vale. También contesta la
consulta ConsultaFactuSistemaFacturacion con lo que tiene guardado (solo en memoria).

Uso (como root para el puerto 443; el nombre del host se apunta a 127.0.0.1 en /etc/hosts):
    python3 servidor_aeat.py --cert servidor.pem --key servidor.key --ca ac_clientes.pem \
        [--host 127.0.0.1] [--puerto 443] [--espera 60]
Escribe «LISTO <puerto>» en la salida estándar cuando ya escucha.

Códigos propios de este sustituto (los textos imitan a los de la AEAT):
  Fault 4102  el XML no cumple el esquema (falta un elemento o un formato no vale)
  Fault 4104  NIF de la cabecera no válido
  1100  valor incorrecto de un campo          1104  el emisor no es el de la cabecera
  1116  NIF del destinatario no válido        1200  la huella no corresponde al registro
  1201  encadenamiento distinto del último registro recibido (se acepta con errores)
  2004  fecha-hora de generación posterior a la del servidor (se acepta con errores)
  3000  registro duplicado                   3001  subsanación de un registro que no existe
  3002  anulación de una factura no registrada
"""
import argparse
import datetime
import hashlib
import http.server
import random
import re
import ssl
import string
import sys
import threading
import xml.etree.ElementTree as ET

RUTA = "/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP"
BASE = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/"
NS_SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
NS_SF = BASE + "SuministroInformacion.xsd"
NS_R = BASE + "RespuestaSuministro.xsd"
NS_RC = BASE + "RespuestaConsultaLR.xsd"

LETRAS_DNI = "TRWAGMYFPDXBNJZSQVHLCKE"
TIPOS_FACTURA = {"F1", "F2", "F3", "R1", "R2", "R3", "R4", "R5"}
SIN_DESTINATARIO = {"F2", "R5"}

for _prefijo, _ns in (("env", NS_SOAP), ("sf", NS_SF), ("tikR", NS_R), ("tikLRRC", NS_RC)):
    ET.register_namespace(_prefijo, _ns)

# Estado guardado: registros por (nif, numserie, fecha) y la última huella recibida de cada emisor.
registros = {}
ultima_huella = {}
cerrojo = threading.Lock()


class FalloEnvio(Exception):
    def __init__(self, codigo, texto):
        super().__init__(texto)
        self.codigo = codigo


def nif_valido(nif):
    """DNI, NIE, NIF de personas jurídicas y K/L/M, con su carácter de control."""
    nif = (nif or "").strip().upper()
    if re.fullmatch(r"\d{8}[A-Z]", nif):
        return LETRAS_DNI[int(nif[:8]) % 23] == nif[8]
    if re.fullmatch(r"[XYZ]\d{7}[A-Z]", nif):
        return LETRAS_DNI[int(str("XYZ".index(nif[0])) + nif[1:8]) % 23] == nif[8]
    if re.fullmatch(r"[KLM]\d{7}[A-Z]", nif):
        return LETRAS_DNI[int(nif[1:8]) % 23] == nif[8]
    if re.fullmatch(r"[ABCDEFGHJNPQRSUVW]\d{7}[0-9A-J]", nif):
        cifras = [int(c) for c in nif[1:8]]
        suma = sum(cifras[1::2]) + sum(sum(divmod(2 * c, 10)) for c in cifras[0::2])
        control = (10 - suma % 10) % 10
        if nif[0] in "PQRSNW":
            return nif[8] == "JABCDEFGHI"[control]
        if nif[0] in "ABEH":
            return nif[8] == str(control)
        return nif[8] in (str(control), "JABCDEFGHI"[control])
    return False


def hijo(padre, nombre):
    return None if padre is None else padre.find("{%s}%s" % (NS_SF, nombre))


def texto(padre, nombre, obligatorio=True, patron=None):
    e = hijo(padre, nombre)
    v = None if e is None else (e.text or "").strip()
    if obligatorio and not v:
        raise FalloEnvio("4102", "El XML no cumple con el esquema: falta %s." % nombre)
    if v and patron and not re.fullmatch(patron, v):
        raise FalloEnvio("4102", "El XML no cumple con el esquema: formato no válido en %s (%s)." % (nombre, v))
    return v


FECHA = r"\d{2}-\d{2}-\d{4}"
FECHA_HORA = r"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}[+-]\d{2}:\d{2}"
IMPORTE = r"-?\d{1,12}(\.\d{1,2})?"
HUELLA = r"[0-9A-F]{64}"


def sha256(cadena):
    return hashlib.sha256(cadena.encode("utf-8")).hexdigest().upper()


def ahora():
    return datetime.datetime.now().astimezone()


def leer_registro(reg):
    """Datos del RegistroAlta / RegistroAnulacion, comprobando la forma (si no vale, falla el envío)."""
    alta = reg.find("{%s}RegistroAlta" % NS_SF)
    anul = reg.find("{%s}RegistroAnulacion" % NS_SF)
    if (alta is None) == (anul is None):
        raise FalloEnvio("4102", "El XML no cumple con el esquema: RegistroFactura sin RegistroAlta ni RegistroAnulacion.")
    e = alta if alta is not None else anul
    sufijo = "" if alta is not None else "Anulada"
    texto(e, "IDVersion", patron=r"1\.0")
    idf = hijo(e, "IDFactura")
    d = {
        "tipo": "Alta" if alta is not None else "Anulacion",
        "nif": texto(idf, "IDEmisorFactura" + sufijo, patron=r"[0-9A-Z]{9}"),
        "numserie": texto(idf, "NumSerieFactura" + sufijo, patron=r".{1,60}"),
        "fecha": texto(idf, "FechaExpedicionFactura" + sufijo, patron=FECHA),
        "fechahora": texto(e, "FechaHoraHusoGenRegistro", patron=FECHA_HORA),
        "huella": texto(e, "Huella", patron=HUELLA),
    }
    texto(e, "TipoHuella", patron=r"01")
    si = hijo(e, "SistemaInformatico")
    if si is None:
        raise FalloEnvio("4102", "El XML no cumple con el esquema: falta SistemaInformatico.")
    for campo in ("NombreRazon", "NombreSistemaInformatico", "IdSistemaInformatico", "Version", "NumeroInstalacion"):
        texto(si, campo)
    enc = hijo(e, "Encadenamiento")
    if enc is None:
        raise FalloEnvio("4102", "El XML no cumple con el esquema: falta Encadenamiento.")
    ant = hijo(enc, "RegistroAnterior")
    d["primero"] = texto(enc, "PrimerRegistro", obligatorio=ant is None, patron=r"S") == "S"
    d["anterior"] = None if ant is None else texto(ant, "Huella", patron=HUELLA)
    if alta is not None:
        texto(e, "NombreRazonEmisor")
        d["tipofactura"] = texto(e, "TipoFactura")
        texto(e, "DescripcionOperacion")
        d["cuota"] = texto(e, "CuotaTotal", patron=IMPORTE)
        d["importe"] = texto(e, "ImporteTotal", patron=IMPORTE)
        d["subsanacion"] = texto(e, "Subsanacion", obligatorio=False, patron=r"[SN]")
        d["rechazoprevio"] = texto(e, "RechazoPrevio", obligatorio=False, patron=r"[SNX]")
        desglose = hijo(e, "Desglose")
        detalles = [] if desglose is None else desglose.findall("{%s}DetalleDesglose" % NS_SF)
        if not 1 <= len(detalles) <= 12:
            raise FalloEnvio("4102", "El XML no cumple con el esquema: Desglose con %d detalles." % len(detalles))
        d["destinatarios"] = []
        dest = hijo(e, "Destinatarios")
        for idd in ([] if dest is None else dest.findall("{%s}IDDestinatario" % NS_SF)):
            texto(idd, "NombreRazon")
            d["destinatarios"].append(texto(idd, "NIF", obligatorio=hijo(idd, "IDOtro") is None))
        d["cadena"] = ("IDEmisorFactura=%s&NumSerieFactura=%s&FechaExpedicionFactura=%s&TipoFactura=%s"
                       "&CuotaTotal=%s&ImporteTotal=%s&Huella=%s&FechaHoraHusoGenRegistro=%s") % (
            d["nif"], d["numserie"], d["fecha"], d["tipofactura"], d["cuota"], d["importe"],
            d["anterior"] or "", d["fechahora"])
    else:
        d["sinregistroprevio"] = texto(e, "SinRegistroPrevio", obligatorio=False, patron=r"[SN]")
        d["cadena"] = ("IDEmisorFacturaAnulada=%s&NumSerieFacturaAnulada=%s&FechaExpedicionFacturaAnulada=%s"
                       "&Huella=%s&FechaHoraHusoGenRegistro=%s") % (
            d["nif"], d["numserie"], d["fecha"], d["anterior"] or "", d["fechahora"])
    return d


def evaluar(d, nif_cabecera, csv, momento):
    """(estado, código, descripción, duplicado) de un registro; actualiza lo guardado."""
    clave = (d["nif"], d["numserie"], d["fecha"])
    previo = registros.get(clave)
    if d["nif"] != nif_cabecera:
        return "Incorrecto", "1104", "El NIF del emisor de la factura no coincide con el de la cabecera.", None
    if sha256(d["cadena"]) != d["huella"]:
        return "Incorrecto", "1200", "La huella del registro no corresponde a su contenido.", None
    # El encadenamiento se mira contra el último registro íntegro recibido de ese emisor.
    anterior_esperada = ultima_huella.get(d["nif"])
    ultima_huella[d["nif"]] = d["huella"]
    aviso = None
    if anterior_esperada is not None and (d["primero"] or d["anterior"] != anterior_esperada):
        aviso = ("1201", "El encadenamiento no coincide con el último registro recibido de este emisor.")
    elif d["fechahora"] and datetime.datetime.fromisoformat(d["fechahora"]) > momento + datetime.timedelta(minutes=2):
        aviso = ("2004", "La fecha-hora de generación del registro es posterior a la del servidor.")

    if d["tipo"] == "Alta":
        if d["tipofactura"] not in TIPOS_FACTURA:
            return "Incorrecto", "1100", "Valor o tipo incorrecto del campo TipoFactura.", None
        if d["tipofactura"] not in SIN_DESTINATARIO and not d["destinatarios"]:
            return "Incorrecto", "1100", "El bloque Destinatarios es obligatorio en una factura %s." % d["tipofactura"], None
        for nif in d["destinatarios"]:
            if nif and not nif_valido(nif):
                return "Incorrecto", "1116", "El NIF del destinatario no está identificado: %s." % nif, None
        if previo and previo["estado"] != "Anulada" and d["subsanacion"] != "S":
            return "Incorrecto", "3000", "Registro de facturación duplicado.", previo
        if d["subsanacion"] == "S" and not previo and d["rechazoprevio"] != "X":
            return "Incorrecto", "3001", "No existe el registro de facturación que se subsana.", None
        estado = "AceptadaConErrores" if aviso else "Correcta"
        registros[clave] = {"estado": estado, "tipofactura": d["tipofactura"], "importe": d["importe"],
                            "huella": d["huella"], "codigo": aviso and aviso[0], "descripcion": aviso and aviso[1],
                            "csv": csv, "momento": momento}
    else:
        if previo is None and d["sinregistroprevio"] != "S":
            return "Incorrecto", "3002", "No existe el registro de alta de la factura que se anula.", None
        if previo is not None and previo["estado"] == "Anulada":
            return "Incorrecto", "3000", "Registro de facturación duplicado.", previo
        base = previo or {"tipofactura": None, "importe": None}
        registros[clave] = dict(base, estado="Anulada", huella=d["huella"], codigo=aviso and aviso[0],
                                descripcion=aviso and aviso[1], csv=csv, momento=momento)
    if aviso:
        return "AceptadoConErrores", aviso[0], aviso[1], None
    return "Correcto", None, None, None


def sf(nombre, valor=None, padre=None):
    e = ET.SubElement(padre, "{%s}%s" % (NS_SF, nombre)) if padre is not None else ET.Element("{%s}%s" % (NS_SF, nombre))
    if valor is not None:
        e.text = valor
    return e


def sub(padre, ns, nombre, valor=None):
    e = ET.SubElement(padre, "{%s}%s" % (ns, nombre))
    if valor is not None:
        e.text = valor
    return e


def sobre(cuerpo):
    env = ET.Element("{%s}Envelope" % NS_SOAP)
    ET.SubElement(env, "{%s}Header" % NS_SOAP)
    ET.SubElement(env, "{%s}Body" % NS_SOAP).append(cuerpo)
    return b'<?xml version="1.0" encoding="UTF-8"?>' + ET.tostring(env, encoding="utf-8", xml_declaration=False)


def fault(codigo, texto_fallo, cliente=True):
    f = ET.Element("{%s}Fault" % NS_SOAP)
    ET.SubElement(f, "faultcode").text = "env:Client" if cliente else "env:Server"
    ET.SubElement(f, "faultstring").text = "Codigo[%s].%s" % (codigo, texto_fallo)
    return sobre(f)


def responder_envio(raiz, espera):
    cab = raiz.find("{%sSuministroLR.xsd}Cabecera" % BASE)
    obligado = hijo(cab, "ObligadoEmision")
    if obligado is None:
        raise FalloEnvio("4102", "El XML no cumple con el esquema: falta ObligadoEmision.")
    nif = texto(obligado, "NIF")
    nombre = texto(obligado, "NombreRazon")
    if not nif_valido(nif):
        raise FalloEnvio("4104", "El NIF del obligado a emitir no está identificado: %s." % nif)
    regs = raiz.findall("{%sSuministroLR.xsd}RegistroFactura" % BASE)
    if not 1 <= len(regs) <= 1000:
        raise FalloEnvio("4102", "El XML no cumple con el esquema: %d registros (de 1 a 1000)." % len(regs))
    datos = [leer_registro(r) for r in regs]      # la forma se comprueba antes de guardar nada

    momento = ahora()
    csv = "A-" + "".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(14))
    resp = ET.Element("{%s}RespuestaRegFactuSistemaFacturacion" % NS_R)
    lineas = []
    with cerrojo:
        for d in datos:
            lineas.append((d,) + evaluar(d, nif, csv, momento))
    estados = {l[1] for l in lineas}
    estado_envio = "Correcto" if estados == {"Correcto"} else "Incorrecto" if estados == {"Incorrecto"} else "ParcialmenteCorrecto"
    if estado_envio != "Incorrecto":
        sub(resp, NS_R, "CSV", csv)
    pres = sub(resp, NS_R, "DatosPresentacion")
    sf("NIFPresentador", nif, pres)
    sf("TimestampPresentacion", momento.isoformat(timespec="seconds"), pres)
    ob = sf("ObligadoEmision", None, sub(resp, NS_R, "Cabecera"))
    sf("NombreRazon", nombre, ob)
    sf("NIF", nif, ob)
    sub(resp, NS_R, "TiempoEsperaEnvio", str(espera))
    sub(resp, NS_R, "EstadoEnvio", estado_envio)
    for d, estado, codigo, descripcion, duplicado in lineas:
        lin = sub(resp, NS_R, "RespuestaLinea")
        idf = sub(lin, NS_R, "IDFactura")
        sf("IDEmisorFactura", d["nif"], idf)
        sf("NumSerieFactura", d["numserie"], idf)
        sf("FechaExpedicionFactura", d["fecha"], idf)
        sf("TipoOperacion", d["tipo"], sub(lin, NS_R, "Operacion"))
        sub(lin, NS_R, "EstadoRegistro", estado)
        if codigo:
            sub(lin, NS_R, "CodigoErrorRegistro", codigo)
            sub(lin, NS_R, "DescripcionErrorRegistro", descripcion)
        if duplicado:
            dup = sub(lin, NS_R, "RegistroDuplicado")
            sf("IdPeticionRegistroDuplicado", duplicado["csv"], dup)
            sf("EstadoRegistroDuplicado", duplicado["estado"], dup)
            if duplicado.get("codigo"):
                sf("CodigoErrorRegistro", duplicado["codigo"], dup)
                sf("DescripcionErrorRegistro", duplicado["descripcion"], dup)
    return sobre(resp)


def responder_consulta(raiz):
    ns_lrc = BASE + "ConsultaLR.xsd"
    obligado = hijo(raiz.find("{%s}Cabecera" % ns_lrc), "ObligadoEmision")
    nif = texto(obligado, "NIF")
    periodo = raiz.find("{%s}FiltroConsulta/{%s}PeriodoImputacion" % (ns_lrc, ns_lrc))
    ejercicio = texto(periodo, "Ejercicio", patron=r"\d{4}")
    mes = texto(periodo, "Periodo", patron=r"\d{2}")
    resp = ET.Element("{%s}RespuestaConsultaFactuSistemaFacturacion" % NS_RC)
    ob = sf("ObligadoEmision", None, sub(resp, NS_RC, "Cabecera"))
    sf("NIF", nif, ob)
    with cerrojo:
        hallados = sorted((k, v) for k, v in registros.items()
                          if k[0] == nif and k[2][3:5] == mes and k[2][6:] == ejercicio)
    sub(resp, NS_RC, "IndicadorPaginacion", "N")
    sub(resp, NS_RC, "ResultadoConsulta", "ConDatos" if hallados else "SinDatos")
    for (n, numserie, fecha), v in hallados:
        r = sub(resp, NS_RC, "RegistroRespuestaConsultaFactuSistemaFacturacion")
        idf = sub(r, NS_RC, "IDFactura")
        sf("IDEmisorFactura", n, idf)
        sf("NumSerieFactura", numserie, idf)
        sf("FechaExpedicionFactura", fecha, idf)
        dat = sub(r, NS_RC, "DatosRegistroFacturacion")
        if v.get("tipofactura"):
            sf("TipoFactura", v["tipofactura"], dat)
            sf("ImporteTotal", v["importe"], dat)
        sf("Huella", v["huella"], dat)
        est = sub(r, NS_RC, "EstadoRegistro")
        sf("TimestampUltimaModificacion", v["momento"].isoformat(timespec="seconds"), est)
        sf("EstadoRegistro", v["estado"], est)
        if v.get("codigo"):
            sf("CodigoErrorRegistro", v["codigo"], est)
            sf("DescripcionErrorRegistro", v["descripcion"], est)
    return sobre(resp)


class Manejador(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    espera = 60

    def _enviar(self, codigo, cuerpo):
        self.send_response(codigo)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)

    def do_GET(self):
        self._enviar(405, b"")

    def do_POST(self):
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != RUTA:
            self._enviar(404, b"")
            return
        try:
            if b"<!DOCTYPE" in cuerpo.upper():
                raise FalloEnvio("4102", "El XML no cumple con el esquema: DOCTYPE no admitido.")
            try:
                env = ET.fromstring(cuerpo)
            except ET.ParseError as ex:
                raise FalloEnvio("4102", "El XML no está bien formado: %s." % ex)
            body = env.find("{%s}Body" % NS_SOAP)
            peticion = None if body is None or len(body) == 0 else body[0]
            if env.tag != "{%s}Envelope" % NS_SOAP or peticion is None:
                raise FalloEnvio("4102", "El mensaje no es un sobre SOAP.")
            if peticion.tag == "{%sSuministroLR.xsd}RegFactuSistemaFacturacion" % BASE:
                self._enviar(200, responder_envio(peticion, self.espera))
            elif peticion.tag == "{%sConsultaLR.xsd}ConsultaFactuSistemaFacturacion" % BASE:
                self._enviar(200, responder_consulta(peticion))
            else:
                raise FalloEnvio("4102", "Operación desconocida: %s." % peticion.tag)
        except FalloEnvio as ex:
            self._enviar(500, fault(ex.codigo, str(ex)))

    def log_message(self, formato, *args):
        sys.stderr.write("aeat-sustituto: %s\n" % (formato % args))


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    p.add_argument("--cert", required=True, help="certificado del servidor (PEM)")
    p.add_argument("--key", required=True, help="clave privada del servidor (PEM)")
    p.add_argument("--ca", required=True, help="AC de los certificados de cliente admitidos (PEM)")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--puerto", type=int, default=443)
    p.add_argument("--espera", type=int, default=60, help="TiempoEsperaEnvio, en segundos")
    a = p.parse_args()

    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2
    ctx.load_cert_chain(a.cert, a.key)
    ctx.load_verify_locations(a.ca)
    ctx.verify_mode = ssl.CERT_REQUIRED
    Manejador.espera = a.espera
    servidor = http.server.ThreadingHTTPServer((a.host, a.puerto), Manejador)
    servidor.daemon_threads = True
    servidor.socket = ctx.wrap_socket(servidor.socket, server_side=True)
    print("LISTO %d" % servidor.server_address[1], flush=True)
    try:
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
