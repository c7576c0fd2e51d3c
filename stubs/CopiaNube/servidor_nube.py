#!/usr/bin/env python3
"""
Sustituto local del servicio de copias en la nube de Zalvolin (Zalvolin Cloud), para las pruebas
y para probar el programa a mano sin salir de la máquina.

Sirve con TLS la API que habla Services/Copias/ZalvolinCloudDestino.cs en
https://<host>:<puerto>/api/copias/, con la acción en ?accion=:
  POST iniciar    {nombre, tamano, sha256, trozo}  -> {subida, trozo, recibidos}
                  (una subida igual sin completar se reanuda: recibidos = trozos que ya están)
  POST trozo      &subida=..&indice=N, cuerpo = bytes del trozo, X-Contenido-Sha256 = su SHA-256
  POST completar  &subida=..                       -> {nombre, tamano, fecha}
  GET  listar                                      -> {copias: [{nombre, tamano, fecha}]}
  GET  descargar  &nombre=..                       -> los bytes de la copia
  POST borrar     &nombre=..
Toda petición lleva «Authorization: Bearer <token>» y la licencia en «X-Zalvolin-Licencia». Los
errores se responden con {error, mensaje}: no_autenticado (401), servicio_no_contratado (403),
no_existe (404), subida_caducada (410), hash_no_coincide (400), faltan_trozos (409) y
peticion_no_valida (400).

Las copias completas se guardan en --carpeta; los trozos de las subidas a medias, en
--carpeta/.subidas/<subida>/<indice>.

Uso (como root para el puerto 443; el nombre del host se apunta a 127.0.0.1 en /etc/hosts):
    python3 servidor_nube.py --cert servidor.pem --key servidor.key --carpeta copias \
        --token TOKEN --licencia ID_LICENCIA [--host 127.0.0.1] [--puerto 443]
Escribe «LISTO <puerto>» en la salida estándar cuando ya escucha.
"""
import argparse
import datetime
import hashlib
import hmac
import http.server
import json
import os
import re
import secrets
import shutil
import ssl
import sys
import threading
import urllib.parse

RUTA = "/api/copias/"
TROZO_POR_DEFECTO = 4 * 1024 * 1024
TROZO_MAXIMO = 64 * 1024 * 1024
# Los mismos nombres que admite el programa (NombresCopiaNube.EsValido).
NOMBRE = re.compile(r"[A-Za-z0-9][A-Za-z0-9_.-]{0,99}")

subidas = {}          # id -> {nombre, tamano, sha256, trozo}
cerrojo = threading.Lock()


class Fallo(Exception):
    def __init__(self, estado, codigo, mensaje):
        super().__init__(mensaje)
        self.estado = estado
        self.codigo = codigo


def nombre_valido(nombre):
    return (nombre is not None and NOMBRE.fullmatch(nombre) is not None and ".." not in nombre
            and nombre.lower().endswith(".cgnube"))


def total_trozos(s):
    return max(1, (s["tamano"] + s["trozo"] - 1) // s["trozo"])


def fecha_utc(ruta):
    return datetime.datetime.fromtimestamp(os.path.getmtime(ruta), datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


class Manejador(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    carpeta = "."
    token = ""
    licencia = ""

    # ------------------------------------------------------------ respuestas

    def _enviar(self, estado, cuerpo, tipo="application/json; charset=utf-8"):
        self.send_response(estado)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)

    def _json(self, estado, objeto):
        self._enviar(estado, json.dumps(objeto, ensure_ascii=False).encode("utf-8"))

    # ------------------------------------------------------------ peticiones

    def do_GET(self):
        self._atender("GET")

    def do_POST(self):
        self._atender("POST")

    def _atender(self, metodo):
        # El cuerpo se lee siempre, también cuando se va a rechazar, para no desordenar la conexión.
        self.cuerpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urllib.parse.urlsplit(self.path)
        self.param = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        acciones = {("POST", "iniciar"): self.iniciar, ("POST", "trozo"): self.trozo,
                    ("POST", "completar"): self.completar, ("GET", "listar"): self.listar,
                    ("GET", "descargar"): self.descargar, ("POST", "borrar"): self.borrar}
        try:
            if url.path != RUTA:
                raise Fallo(404, "no_encontrado", "No hay nada en %s." % url.path)
            self.autenticar()
            accion = acciones.get((metodo, self.param.get("accion")))
            if accion is None:
                raise Fallo(400, "peticion_no_valida", "Acción desconocida: %s %s." % (metodo, self.param.get("accion")))
            accion()
        except Fallo as ex:
            self._json(ex.estado, {"error": ex.codigo, "mensaje": str(ex)})

    def autenticar(self):
        autorizacion = self.headers.get("Authorization") or ""
        if not autorizacion.startswith("Bearer ") or not hmac.compare_digest(autorizacion[7:].strip().encode(), self.token.encode()):
            raise Fallo(401, "no_autenticado", "Token no válido.")
        if (self.headers.get("X-Zalvolin-Licencia") or "").strip() != self.licencia:
            raise Fallo(403, "servicio_no_contratado", "La licencia no tiene el servicio de copia en la nube.")

    def nombre(self):
        nombre = self.param.get("nombre")
        if not nombre_valido(nombre):
            raise Fallo(400, "peticion_no_valida", "Nombre de copia no válido: %s." % nombre)
        return nombre

    def subida(self):
        id_subida = self.param.get("subida") or ""
        with cerrojo:
            s = subidas.get(id_subida)
        if s is None:
            raise Fallo(410, "subida_caducada", "No hay ninguna subida %s en curso." % id_subida)
        return id_subida, s

    def carpeta_subida(self, id_subida):
        return os.path.join(self.carpeta, ".subidas", id_subida)

    # ------------------------------------------------------------ acciones

    def iniciar(self):
        try:
            datos = json.loads(self.cuerpo.decode("utf-8"))
            nombre, tamano, sha = datos["nombre"], int(datos["tamano"]), str(datos["sha256"]).lower()
            trozo = int(datos.get("trozo") or 0)
        except (ValueError, KeyError, TypeError, AttributeError):
            raise Fallo(400, "peticion_no_valida", "Se esperaba {nombre, tamano, sha256, trozo}.")
        if not nombre_valido(nombre) or tamano < 0 or not re.fullmatch(r"[0-9a-f]{64}", sha):
            raise Fallo(400, "peticion_no_valida", "Nombre, tamaño o SHA-256 no válidos.")
        with cerrojo:
            # La misma copia (nombre, tamaño y SHA-256) a medias: se reanuda con lo ya recibido.
            id_subida = next((i for i, s in subidas.items()
                              if (s["nombre"], s["tamano"], s["sha256"]) == (nombre, tamano, sha)), None)
            if id_subida is None:
                id_subida = secrets.token_hex(16)
                subidas[id_subida] = {"nombre": nombre, "tamano": tamano, "sha256": sha,
                                      "trozo": trozo if 0 < trozo <= TROZO_MAXIMO else TROZO_POR_DEFECTO}
                os.makedirs(self.carpeta_subida(id_subida))
            s = subidas[id_subida]
            carpeta = self.carpeta_subida(id_subida)
            recibidos = sorted(int(f) for f in os.listdir(carpeta) if f.isdigit())
        self._json(200, {"subida": id_subida, "trozo": s["trozo"], "recibidos": recibidos})

    def trozo(self):
        id_subida, s = self.subida()
        try:
            indice = int(self.param.get("indice"))
        except (TypeError, ValueError):
            indice = -1
        if not 0 <= indice < total_trozos(s):
            raise Fallo(400, "peticion_no_valida", "Índice de trozo fuera de la subida: %s." % self.param.get("indice"))
        esperado = min(s["trozo"], s["tamano"] - indice * s["trozo"])
        if len(self.cuerpo) != esperado:
            raise Fallo(400, "peticion_no_valida", "El trozo %d debe tener %d bytes y tiene %d." % (indice, esperado, len(self.cuerpo)))
        if hashlib.sha256(self.cuerpo).hexdigest() != (self.headers.get("X-Contenido-Sha256") or "").strip().lower():
            raise Fallo(400, "hash_no_coincide", "El SHA-256 del trozo %d no coincide." % indice)
        ruta = os.path.join(self.carpeta_subida(id_subida), str(indice))
        with open(ruta + ".tmp", "wb") as f:
            f.write(self.cuerpo)
        os.replace(ruta + ".tmp", ruta)
        self._json(200, {"indice": indice})

    def completar(self):
        id_subida, s = self.subida()
        carpeta = self.carpeta_subida(id_subida)
        faltan = [i for i in range(total_trozos(s)) if not os.path.exists(os.path.join(carpeta, str(i)))]
        if faltan:
            raise Fallo(409, "faltan_trozos", "Faltan los trozos %s." % ", ".join(map(str, faltan)))
        temporal = carpeta + ".tmp"
        sha = hashlib.sha256()
        with open(temporal, "wb") as salida:
            for i in range(total_trozos(s)):
                with open(os.path.join(carpeta, str(i)), "rb") as f:
                    datos = f.read()
                sha.update(datos)
                salida.write(datos)
        with cerrojo:
            subidas.pop(id_subida, None)
        shutil.rmtree(carpeta, ignore_errors=True)
        if sha.hexdigest() != s["sha256"] or os.path.getsize(temporal) != s["tamano"]:
            os.remove(temporal)
            raise Fallo(400, "hash_no_coincide", "La copia unida no corresponde al SHA-256 o al tamaño anunciados.")
        ruta = os.path.join(self.carpeta, s["nombre"])
        os.replace(temporal, ruta)
        self._json(200, {"nombre": s["nombre"], "tamano": s["tamano"], "fecha": fecha_utc(ruta)})

    def listar(self):
        copias = [{"nombre": f, "tamano": os.path.getsize(os.path.join(self.carpeta, f)),
                   "fecha": fecha_utc(os.path.join(self.carpeta, f))}
                  for f in sorted(os.listdir(self.carpeta))
                  if nombre_valido(f) and os.path.isfile(os.path.join(self.carpeta, f))]
        self._json(200, {"copias": copias})

    def ruta_copia(self):
        ruta = os.path.join(self.carpeta, self.nombre())
        if not os.path.isfile(ruta):
            raise Fallo(404, "no_existe", "No hay ninguna copia %s." % os.path.basename(ruta))
        return ruta

    def descargar(self):
        ruta = self.ruta_copia()
        with open(ruta, "rb") as f:
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(os.fstat(f.fileno()).st_size))
            self.end_headers()
            shutil.copyfileobj(f, self.wfile)

    def borrar(self):
        ruta = self.ruta_copia()
        os.remove(ruta)
        self._json(200, {"nombre": os.path.basename(ruta)})

    def log_message(self, formato, *args):
        sys.stderr.write("nube-sustituto: %s\n" % (formato % args))


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    p.add_argument("--cert", required=True, help="certificado del servidor (PEM)")
    p.add_argument("--key", required=True, help="clave privada del servidor (PEM)")
    p.add_argument("--carpeta", required=True, help="carpeta donde se guardan las copias subidas")
    p.add_argument("--token", required=True, help="token del servicio que se admite (Bearer)")
    p.add_argument("--licencia", required=True, help="identificador de licencia que tiene el servicio contratado")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--puerto", type=int, default=443)
    a = p.parse_args()

    os.makedirs(os.path.join(a.carpeta, ".subidas"), exist_ok=True)
    Manejador.carpeta, Manejador.token, Manejador.licencia = a.carpeta, a.token, a.licencia
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2
    ctx.load_cert_chain(a.cert, a.key)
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
