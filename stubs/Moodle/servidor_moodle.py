#!/usr/bin/env python3
"""
Sustituto local del servicio web REST de Moodle, para las pruebas y para probar a mano el aula
virtual de Zalvolin (prueba de conexión, enlace de cursos, sincronización de alumnos y profesores,
pestaña Moodle del cliente y anonimización) sin un Moodle de verdad. NO es un Moodle: solo imita
su servicio web.

Sirve http://<host>:<puerto>/webservice/rest/server.php (POST o GET, parámetros de formulario
aplanados al estilo de Moodle: users[0][username]=..., respuesta en JSON) con las funciones que
llama Services/Moodle/ClienteMoodle.cs, sobre usuarios, cursos, matrículas y roles en memoria: lo
que cambia una llamada lo ve la siguiente, y todo se pierde al parar el servidor.
  core_webservice_get_site_info     core_course_get_courses_by_field   core_course_get_courses
  core_course_create_courses        core_user_get_users_by_field       core_user_create_users
  core_user_update_users            enrol_manual_enrol_users           enrol_manual_unenrol_users
  core_enrol_get_users_courses      core_enrol_get_enrolled_users      core_role_assign_roles
  core_role_unassign_roles
(core_enrol_get_enrolled_users admite la opción onlyactive: sin las matrículas suspendidas.)
Con otro token responde el error de Moodle (invalidtoken); una función que no está en la lista,
accessexception; otra ruta, 404 en HTML. El curso 1 es la portada del sitio (format «site»), en
el que no se puede matricular (wsnoinstance). Los ids de cursos y usuarios nuevos empiezan en 11.

Ayuda para las pruebas (no existe en Moodle): GET /pruebas/llamadas devuelve la lista, en orden,
de las funciones llamadas (también las rechazadas por el token).

Uso:
    python3 stubs/Moodle/servidor_moodle.py [--puerto 8765] [--host 127.0.0.1] \
        [--token token-de-pruebas] [--curso "CORTO=Nombre del curso" ...] [--vacio]
Sin --curso crea unos cursos de ejemplo; con --vacio, solo la portada. Escribe «LISTO <puerto>»
en la salida estándar cuando ya escucha (--puerto 0: cualquier puerto libre), y después la
dirección y el token que se ponen en Opciones › Moodle.
"""
import argparse
import http.server
import json
import re
import sys
import threading
import urllib.parse

RUTA = "/webservice/rest/server.php"
CURSOS_DE_EJEMPLO = ["ING-B1=Inglés B1 online", "PILATES=Pilates en casa", "NUTRI=Nutrición deportiva"]
FUNCIONES = [
    "core_webservice_get_site_info", "core_course_get_courses_by_field", "core_course_get_courses",
    "core_course_create_courses", "core_user_get_users_by_field", "core_user_create_users",
    "core_user_update_users", "enrol_manual_enrol_users", "enrol_manual_unenrol_users",
    "core_enrol_get_users_courses", "core_enrol_get_enrolled_users", "core_role_assign_roles",
    "core_role_unassign_roles",
]

# Estado en memoria. Matrícula: {usuario, curso, suspendida, desde, hasta}; rol: (usuario, curso, rol).
usuarios = {}
cursos = {1: {"id": 1, "corto": "aula", "nombre": "Aula virtual"}}   # curso de portada
matriculas = []
roles = {}            # dict como conjunto ordenado
llamadas = []
siguiente = [10]
cerrojo = threading.Lock()


class Fallo(Exception):
    def __init__(self, excepcion, codigo, mensaje, depuracion=None):
        super().__init__(mensaje)
        self.respuesta = {"exception": excepcion, "errorcode": codigo, "message": mensaje}
        if depuracion is not None:
            self.respuesta["debuginfo"] = depuracion


def parametro_no_valido(depuracion=None):
    return Fallo("invalid_parameter_exception", "invalidparameter", "Invalid parameter value detected", depuracion)


def nuevo_id():
    siguiente[0] += 1
    return siguiente[0]


def lista(f, nombre):
    """Los registros de una lista aplanada: users[0][username]=... -> [{username: ...}]."""
    filas = {}
    for clave, valor in f.items():
        m = re.fullmatch(re.escape(nombre) + r"\[(\d+)\]\[(\w+)\]", clave)
        if m:
            filas.setdefault(int(m.group(1)), {})[m.group(2)] = valor
    return [filas[i] for i in sorted(filas)]


def valores(f, nombre):
    """Los valores de una lista simple: values[0]=a&values[1]=b -> [a, b]."""
    return [f[k] for k in sorted((k for k in f if re.fullmatch(re.escape(nombre) + r"\[\d+\]", k)),
                                 key=lambda k: int(k[len(nombre) + 1:-1]))]


def curso_json(c):
    return {"id": c["id"], "shortname": c["corto"], "fullname": c["nombre"], "displayname": c["nombre"],
            "categoryid": 0 if c["id"] == 1 else 1, "categoryname": "Miscelánea", "visible": 1,
            "format": "site" if c["id"] == 1 else "topics"}


def usuario_json(u):
    return {"id": u["id"], "username": u["username"], "firstname": u["nombre"], "lastname": u["apellidos"],
            "fullname": u["nombre"] + " " + u["apellidos"], "email": u["email"], "idnumber": u["idnumber"],
            "suspended": u["suspendido"]}


def matricula(uid, cid):
    return next((m for m in matriculas if m["usuario"] == uid and m["curso"] == cid), None)


def crear_curso(corto, nombre):
    if any(c["corto"] == corto for c in cursos.values()):
        raise Fallo("moodle_exception", "shortnametaken", "Short name is already used for another course (%s)" % corto)
    cid = nuevo_id()
    cursos[cid] = {"id": cid, "corto": corto, "nombre": nombre}
    return {"id": cid, "shortname": corto}


def site_info(f, ctx):
    return {"sitename": "Aula de pruebas", "siteurl": ctx.url, "username": "zalvolin", "fullname": "Servicio Zalvolin",
            "userid": 2, "release": "4.3", "version": "2023100900", "userissiteadmin": False,
            "functions": [{"name": n, "version": "4.3"} for n in FUNCIONES]}


def cursos_filtrados(ids):
    return [curso_json(c) for c in cursos.values() if not ids or str(c["id"]) in ids]


def get_courses_by_field(f, ctx):
    campo, valor = f.get("field", ""), f.get("value", "")
    ids = valor.split(",") if campo in ("id", "ids") else None
    return {"courses": [c for c in cursos_filtrados(ids) if campo != "shortname" or c["shortname"] == valor],
            "warnings": []}


def get_courses(f, ctx):
    return cursos_filtrados(valores(f, "options[ids]"))


def create_courses(f, ctx):
    nuevos = lista(f, "courses")
    for c in nuevos:
        if not c.get("fullname") or not c.get("shortname") or not c.get("categoryid"):
            raise parametro_no_valido()
    return [crear_curso(c["shortname"], c["fullname"]) for c in nuevos]


def get_users_by_field(f, ctx):
    campo = f.get("field", "")
    if campo not in ("id", "username", "email", "idnumber"):
        raise parametro_no_valido()
    buscados = valores(f, "values")
    if campo == "email":
        buscados = [v.lower() for v in buscados]
    return [usuario_json(u) for u in usuarios.values()
            if (str(u[campo]).lower() if campo == "email" else str(u[campo])) in buscados]


def create_users(f, ctx):
    nuevos = lista(f, "users")
    for u in nuevos:
        if not all(u.get(k) for k in ("username", "firstname", "lastname", "email")):
            raise parametro_no_valido()
        if any(x["username"] == u["username"] for x in usuarios.values()):
            raise parametro_no_valido("Username already exists: " + u["username"])
    creados = []
    for u in nuevos:
        uid = nuevo_id()
        usuarios[uid] = {"id": uid, "username": u["username"], "nombre": u["firstname"], "apellidos": u["lastname"],
                         "email": u["email"], "idnumber": u.get("idnumber", ""), "suspendido": False}
        creados.append({"id": uid, "username": u["username"]})
    return creados


def update_users(f, ctx):
    campos = {"username": "username", "firstname": "nombre", "lastname": "apellidos", "email": "email", "idnumber": "idnumber"}
    for u in lista(f, "users"):
        x = usuarios.get(int(u.get("id", 0)))
        if x is None:
            raise Fallo("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table user.")
        if "suspended" in u:
            x["suspendido"] = u["suspended"] == "1"
        for k, propio in campos.items():
            if k in u:
                x[propio] = u[k]
    return None


def enrol_users(f, ctx):
    for m in lista(f, "enrolments"):
        uid, cid = int(m["userid"]), int(m["courseid"])
        if cid not in cursos or cid == 1:
            raise Fallo("moodle_exception", "wsnoinstance",
                        "Manual enrolment plugin instance doesn't exist or is disabled for the course (id = %d)" % cid)
        if uid not in usuarios:
            raise Fallo("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table user.")
        mat = matricula(uid, cid)
        if mat is None:
            mat = {"usuario": uid, "curso": cid}
            matriculas.append(mat)
        mat.update(suspendida=m.get("suspend") == "1", desde=int(m.get("timestart", 0)), hasta=int(m.get("timeend", 0)))
        roles[(uid, cid, int(m.get("roleid", 5)))] = True
    return None


def unenrol_users(f, ctx):
    for m in lista(f, "enrolments"):
        uid, cid = int(m["userid"]), int(m["courseid"])
        matriculas[:] = [x for x in matriculas if (x["usuario"], x["curso"]) != (uid, cid)]
        for r in [r for r in roles if r[:2] == (uid, cid)]:
            del roles[r]
    return None


def get_users_courses(f, ctx):
    uid = int(f.get("userid", 0))
    return [curso_json(cursos[m["curso"]]) for m in matriculas if m["usuario"] == uid]


def get_enrolled_users(f, ctx):
    cid = int(f.get("courseid", 0))
    if cid not in cursos:
        raise Fallo("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table course.")
    opciones = {o.get("name"): o.get("value") for o in lista(f, "options")}
    solo_activas = opciones.get("onlyactive") in ("1", "true")
    return [{"id": m["usuario"], "roles": [{"roleid": r[2]} for r in roles if r[:2] == (m["usuario"], cid)]}
            for m in matriculas if m["curso"] == cid and not (solo_activas and m["suspendida"])]


def repartir_roles(nombre, asignar):
    def funcion(f, ctx):
        for a in lista(f, nombre):
            if a.get("contextlevel") != "course" or int(a["instanceid"]) not in cursos:
                raise parametro_no_valido()
            clave = (int(a["userid"]), int(a["instanceid"]), int(a["roleid"]))
            if asignar:
                roles[clave] = True
            else:
                roles.pop(clave, None)
        return None
    return funcion


ATENDER = {
    "core_webservice_get_site_info": site_info, "core_course_get_courses_by_field": get_courses_by_field,
    "core_course_get_courses": get_courses, "core_course_create_courses": create_courses,
    "core_user_get_users_by_field": get_users_by_field, "core_user_create_users": create_users,
    "core_user_update_users": update_users, "enrol_manual_enrol_users": enrol_users,
    "enrol_manual_unenrol_users": unenrol_users, "core_enrol_get_users_courses": get_users_courses,
    "core_enrol_get_enrolled_users": get_enrolled_users,
    "core_role_assign_roles": repartir_roles("assignments", True),
    "core_role_unassign_roles": repartir_roles("unassignments", False),
}


class Manejador(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    token = ""
    url = ""

    def _enviar(self, estado, cuerpo, tipo="application/json; charset=utf-8"):
        datos = cuerpo.encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def do_GET(self):
        self._atender()

    def do_POST(self):
        self._atender()

    def _atender(self):
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/pruebas/llamadas":
            with cerrojo:
                return self._enviar(200, json.dumps(llamadas))
        if url.path != RUTA:
            return self._enviar(404, "<html><body>Not found</body></html>", "text/html; charset=utf-8")
        f = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        f.update(urllib.parse.parse_qsl(cuerpo, keep_blank_values=True))
        funcion = f.get("wsfunction", "")
        with cerrojo:
            llamadas.append(funcion)
            try:
                if f.get("wstoken") != self.token:
                    raise Fallo("moodle_exception", "invalidtoken", "Invalid token - token not found")
                if funcion not in ATENDER:
                    raise Fallo("webservice_access_exception", "accessexception", "Access control exception")
                try:
                    respuesta = ATENDER[funcion](f, self)
                except (KeyError, ValueError) as ex:
                    raise parametro_no_valido("%s: %s" % (type(ex).__name__, ex))
            except Fallo as ex:
                respuesta = ex.respuesta
        self._enviar(200, json.dumps(respuesta))

    def log_message(self, formato, *args):
        sys.stderr.write("moodle-sustituto: %s\n" % (formato % args))


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--puerto", type=int, default=8765, help="0 = cualquier puerto libre")
    p.add_argument("--token", default="token-de-pruebas", help="token del servicio web que se admite")
    p.add_argument("--curso", action="append", metavar="CORTO=NOMBRE", help="curso que se crea al arrancar (repetible)")
    p.add_argument("--vacio", action="store_true", help="sin cursos de ejemplo: solo el curso de portada")
    a = p.parse_args()

    for curso in a.curso or ([] if a.vacio else CURSOS_DE_EJEMPLO):
        corto, _, nombre = curso.partition("=")
        crear_curso(corto.strip(), (nombre or corto).strip())
    servidor = http.server.ThreadingHTTPServer((a.host, a.puerto), Manejador)
    servidor.daemon_threads = True
    puerto = servidor.server_address[1]
    Manejador.token, Manejador.url = a.token, "http://%s:%d" % (a.host, puerto)
    print("LISTO %d" % puerto, flush=True)
    print("Moodle sustituto (no es un Moodle de verdad). En Opciones › Moodle ponga:\n"
          "  Dirección: %s%s\n  Token:     %s\n(Ctrl+C para pararlo: los datos se pierden.)"
          % (Manejador.url, RUTA, a.token), flush=True)
    try:
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
