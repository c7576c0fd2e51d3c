-- Esquema inicial de zalvolin.db.
-- Lo aplica MigradorEsquema dentro de una transacción (sin BEGIN/COMMIT aquí) y después
-- comprueba las claves foráneas con PRAGMA foreign_key_check.
-- Convenciones: importes en céntimos (columnas *_cent, INTEGER); los importes en euros que
-- heredó el VB6 (precio, tax, descuento, total...) son REAL; fechas como texto 'yyyy-MM-dd' y
-- fecha-hora como 'yyyy-MM-dd HH:mm:ss'; horas como 'HH:mm'; banderas 0/1.

-- ============================================================ usuarios y permisos

CREATE TABLE Usuarios (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    username              TEXT    NOT NULL UNIQUE,
    password              TEXT    NOT NULL,
    rol                   TEXT    NOT NULL DEFAULT 'Usuario',
    activo                INTEGER NOT NULL DEFAULT 1,
    debe_cambiar_password INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Permisos_Rol (
    rol       TEXT    NOT NULL,
    permiso   TEXT    NOT NULL,
    permitido INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (rol, permiso)
);

-- ============================================================ clientes

CREATE TABLE Clientes (
    id                          INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo                      TEXT,
    nif                         TEXT,
    nombre                      TEXT,
    apellidos                   TEXT,
    direccion                   TEXT,
    cp                          TEXT,
    poblacion                   TEXT,
    provincia                   TEXT,
    pais                        TEXT,
    fecha_nacimiento            TEXT,
    sexo                        TEXT,
    peso                        REAL,
    altura                      REAL,
    telefono1                   TEXT,
    telefono2                   TEXT,
    email                       TEXT,
    dato1                       TEXT,
    dato2                       TEXT,
    dato3                       TEXT,
    dato4                       TEXT,
    activo                      INTEGER NOT NULL DEFAULT 1,
    fecha_alta                  TEXT,
    fecha_baja                  TEXT,
    forma_pago                  TEXT,
    deuda_maxima                REAL,
    descuento                   REAL,
    memo                        TEXT,
    foto                        BLOB,
    moodle_user_id              INTEGER NOT NULL DEFAULT 0,
    moodle_username             TEXT    DEFAULT '',
    moodle_sync                 INTEGER NOT NULL DEFAULT 0,
    acepta_comunicaciones       INTEGER,          -- NULL = no consta
    acepta_comunicaciones_fecha TEXT,
    anonimizado_fecha           TEXT
);
CREATE INDEX IX_Clientes_Apellidos ON Clientes (apellidos, nombre);
CREATE INDEX IX_Clientes_Nif ON Clientes (nif);

CREATE TABLE Cliente_Cuenta_Bancaria (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id         INTEGER NOT NULL REFERENCES Clientes (id),
    iban               TEXT    NOT NULL,
    bic                TEXT,
    titular            TEXT,
    nif_titular        TEXT,
    descripcion        TEXT,
    activa             INTEGER NOT NULL DEFAULT 1,
    es_principal       INTEGER NOT NULL DEFAULT 0,
    fecha_alta         TEXT,
    fecha_baja         TEXT,
    mandato_referencia TEXT,
    mandato_fecha      TEXT
);
CREATE INDEX IX_CuentaBancaria_Cliente ON Cliente_Cuenta_Bancaria (cliente_id);

CREATE TABLE Clientes_Tutores (
    cliente_id INTEGER PRIMARY KEY REFERENCES Clientes (id),
    nombre     TEXT,
    nif        TEXT,
    relacion   TEXT,
    telefono   TEXT,
    email      TEXT
);

CREATE TABLE Documentos_Cliente (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id     INTEGER NOT NULL REFERENCES Clientes (id),
    fecha          TEXT,
    descripcion    TEXT,
    nombre_archivo TEXT,
    archivo        BLOB
);
CREATE INDEX IX_Documentos_Cliente ON Documentos_Cliente (cliente_id);

CREATE TABLE Tarjetas_Acceso (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id  INTEGER NOT NULL REFERENCES Clientes (id),
    codigo      TEXT    NOT NULL,
    etiqueta    TEXT,
    alta        TEXT,
    activa      INTEGER NOT NULL DEFAULT 1,
    baja        TEXT,
    motivo_baja TEXT
);
CREATE INDEX IX_Tarjetas_Cliente ON Tarjetas_Acceso (cliente_id);
CREATE INDEX IX_Tarjetas_Codigo ON Tarjetas_Acceso (codigo);
-- Un código solo puede estar activo en una tarjeta; las de baja quedan como historial.
CREATE UNIQUE INDEX UX_Tarjetas_CodigoActiva ON Tarjetas_Acceso (codigo) WHERE activa = 1;

-- ============================================================ centro: aulas, profesores, actividades

CREATE TABLE Aulas (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT    NOT NULL COLLATE NOCASE UNIQUE,
    aforo  INTEGER,
    activa INTEGER NOT NULL DEFAULT 1,
    notas  TEXT
);

CREATE TABLE Profesores (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre          TEXT,
    apellidos       TEXT,
    nif             TEXT,
    telefono        TEXT,
    email           TEXT,
    especialidad    TEXT,
    color           TEXT,
    activo          INTEGER NOT NULL DEFAULT 1,
    fecha_alta      TEXT,
    fecha_baja      TEXT,
    notas           TEXT,
    tarifa_cent     INTEGER,                      -- NULL = sin tarifa
    tarifa_tipo     TEXT,                         -- 'hora' | 'sesion'
    foto            BLOB,
    moodle_rol      TEXT,
    moodle_user_id  INTEGER NOT NULL DEFAULT 0,
    moodle_username TEXT
);

CREATE TABLE Actividades (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre              TEXT    NOT NULL,
    moodle_id           INTEGER NOT NULL DEFAULT 0,
    moodle_shortname    TEXT,
    moodle_categoryid   INTEGER NOT NULL DEFAULT 0,
    moodle_summary      TEXT,
    precio              REAL    NOT NULL DEFAULT 0,
    tax                 REAL    NOT NULL DEFAULT 0,
    fecha_alta          TEXT    NOT NULL DEFAULT (date('now','localtime')),
    fecha_desde         TEXT,
    fecha_hasta         TEXT,
    fecha_baja          TEXT,
    reservable          INTEGER NOT NULL DEFAULT 0,
    Reservas_por_hora   INTEGER NOT NULL DEFAULT 1,
    activo              INTEGER NOT NULL DEFAULT 1,
    color               TEXT,
    notas               TEXT,
    profesor_id         INTEGER REFERENCES Profesores (id) ON DELETE SET NULL,
    aula_id             INTEGER REFERENCES Aulas (id) ON DELETE SET NULL,
    moodle_curso_id     INTEGER,
    moodle_curso_nombre TEXT
);

CREATE TABLE Profesor_Actividades (
    profesor_id  INTEGER NOT NULL REFERENCES Profesores (id) ON DELETE CASCADE,
    actividad_id INTEGER NOT NULL REFERENCES Actividades (id) ON DELETE CASCADE,
    PRIMARY KEY (profesor_id, actividad_id)
);
CREATE INDEX IX_ProfesorActividades_Actividad ON Profesor_Actividades (actividad_id);

-- Franjas semanales (dia_semana 0 = lunes ... 6 = domingo).
CREATE TABLE Horarios (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    actividad_id INTEGER NOT NULL REFERENCES Actividades (id),
    dia_semana   INTEGER NOT NULL,
    hora_inicio  TEXT    NOT NULL,
    hora_fin     TEXT    NOT NULL,
    fecha_inicio TEXT,
    fecha_fin    TEXT,
    aula_id      INTEGER REFERENCES Aulas (id) ON DELETE SET NULL,
    aula         TEXT,                            -- copia del nombre del aula
    profesor_id  INTEGER REFERENCES Profesores (id) ON DELETE SET NULL,
    capacidad    INTEGER,
    activo       INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IX_Horarios_Actividad ON Horarios (actividad_id);

-- Sesión real de una franja en un día concreto.
CREATE TABLE Sesiones (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    horario_id  INTEGER NOT NULL REFERENCES Horarios (id),
    fecha       TEXT    NOT NULL,
    hora_inicio TEXT,
    hora_fin    TEXT,
    aula        TEXT,
    profesor_id INTEGER REFERENCES Profesores (id) ON DELETE SET NULL,
    estado      TEXT    NOT NULL DEFAULT 'programada', -- 'programada' | 'cancelada'
    UNIQUE (horario_id, fecha)
);
CREATE INDEX IX_Sesiones_Fecha ON Sesiones (fecha);

CREATE TABLE Profesor_Liquidaciones (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    profesor_id  INTEGER NOT NULL REFERENCES Profesores (id),
    desde        TEXT    NOT NULL,
    hasta        TEXT    NOT NULL,
    sesiones     INTEGER NOT NULL DEFAULT 0,
    minutos      INTEGER NOT NULL DEFAULT 0,
    importe_cent INTEGER NOT NULL DEFAULT 0,
    gasto_id     INTEGER REFERENCES Gastos (id) ON DELETE CASCADE,
    usuario_id   INTEGER
);
CREATE INDEX IX_Liquidaciones_Profesor ON Profesor_Liquidaciones (profesor_id, desde);
CREATE INDEX IX_Liquidaciones_Gasto ON Profesor_Liquidaciones (gasto_id);

-- ============================================================ matrículas, cuotas y reservas

CREATE TABLE Matriculas (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id     INTEGER NOT NULL REFERENCES Clientes (id),
    actividad_id   INTEGER NOT NULL REFERENCES Actividades (id),
    precio         REAL    NOT NULL DEFAULT 0,
    tax            REAL    NOT NULL DEFAULT 0,
    descuento      REAL    NOT NULL DEFAULT 0,
    total          REAL    NOT NULL DEFAULT 0,
    fecha_desde    TEXT    NOT NULL,
    fecha_hasta    TEXT,
    frecuencia     INTEGER NOT NULL DEFAULT 1,    -- meses por cuota
    estado         TEXT    NOT NULL DEFAULT 'activa', -- 'activa' | 'baja'
    notas          TEXT,
    facturar_desde TEXT
);
CREATE INDEX IX_Matriculas_Cliente ON Matriculas (cliente_id);
CREATE INDEX IX_Matriculas_Actividad ON Matriculas (actividad_id);

CREATE TABLE Reservas (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    sesion_id     INTEGER NOT NULL REFERENCES Sesiones (id),
    cliente_id    INTEGER NOT NULL REFERENCES Clientes (id),
    fecha_reserva TEXT,
    estado        TEXT    NOT NULL DEFAULT 'pendiente' -- pendiente | confirmada | asistio | falto | cancelada
);
CREATE INDEX IX_Reservas_Sesion ON Reservas (sesion_id);
CREATE INDEX IX_Reservas_Cliente ON Reservas (cliente_id);

CREATE TABLE Accesos (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id   INTEGER REFERENCES Clientes (id),
    actividad_id INTEGER REFERENCES Actividades (id) ON DELETE SET NULL,
    fecha_hora   TEXT    NOT NULL,
    tipo         TEXT    NOT NULL,                -- entrada | salida | manual | denegado ...
    concepto     TEXT,
    dispositivo  TEXT,
    tarjeta      TEXT,
    descripcion  TEXT
);
CREATE INDEX IX_Accesos_Cliente ON Accesos (cliente_id, fecha_hora);
CREATE INDEX IX_Accesos_Fecha ON Accesos (fecha_hora);

-- ============================================================ productos y bonos

CREATE TABLE Productos (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo       TEXT,
    nombre       TEXT    NOT NULL,
    categoria    TEXT,
    precio_cent  INTEGER NOT NULL DEFAULT 0,
    tipo_iva     REAL    NOT NULL DEFAULT 21,
    stock        INTEGER,                         -- NULL = sin control de stock
    stock_alerta INTEGER,
    activo       INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Bono_Tipos (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre         TEXT    NOT NULL,
    sesiones       INTEGER NOT NULL,
    precio_cent    INTEGER NOT NULL DEFAULT 0,
    tipo_iva       REAL    NOT NULL DEFAULT 21,
    caducidad_dias INTEGER,
    actividad_id   INTEGER REFERENCES Actividades (id) ON DELETE SET NULL,
    activo         INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Bonos (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id       INTEGER NOT NULL REFERENCES Clientes (id),
    tipo_id          INTEGER REFERENCES Bono_Tipos (id) ON DELETE SET NULL,
    nombre           TEXT    NOT NULL,
    actividad_id     INTEGER REFERENCES Actividades (id) ON DELETE SET NULL,
    sesiones_totales INTEGER NOT NULL,
    precio_cent      INTEGER NOT NULL DEFAULT 0,
    tipo_iva         REAL    NOT NULL DEFAULT 21,
    fecha_compra     TEXT    NOT NULL,
    fecha_caducidad  TEXT,
    origen           TEXT    DEFAULT 'venta',   -- venta | cortesia | importacion
    notas            TEXT,
    creado_por       INTEGER,
    anulado          INTEGER NOT NULL DEFAULT 0,
    motivo_anulacion TEXT
);
CREATE INDEX IX_Bonos_Cliente ON Bonos (cliente_id);

CREATE TABLE Bono_Consumos (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    bono_id         INTEGER NOT NULL REFERENCES Bonos (id),
    fecha_hora      TEXT    NOT NULL,
    reserva_id      INTEGER REFERENCES Reservas (id) ON DELETE SET NULL,
    usuario_id      INTEGER,
    notas           TEXT,
    anulado         INTEGER NOT NULL DEFAULT 0,
    fecha_anulacion TEXT
);
CREATE INDEX IX_BonoConsumos_Bono ON Bono_Consumos (bono_id);
CREATE INDEX IX_BonoConsumos_Reserva ON Bono_Consumos (reserva_id);

-- ============================================================ facturación

CREATE TABLE Series (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo      TEXT    NOT NULL UNIQUE,
    descripcion TEXT,
    tipo        TEXT,                             -- ordinaria | simplificada | rectificativa | historico
    formato     TEXT,
    activa      INTEGER NOT NULL DEFAULT 1
);

-- Contador de numeración por serie y ejercicio.
CREATE TABLE Series_Contadores (
    serie_id      INTEGER NOT NULL REFERENCES Series (id),
    ejercicio     INTEGER NOT NULL,
    ultimo_numero INTEGER NOT NULL DEFAULT 0,
    ultima_fecha  TEXT,
    PRIMARY KEY (serie_id, ejercicio)
);

CREATE TABLE Facturas (
    id                     INTEGER PRIMARY KEY AUTOINCREMENT,
    serie_id               INTEGER NOT NULL REFERENCES Series (id),
    ejercicio              INTEGER,
    numero                 INTEGER,
    numero_completo        TEXT,
    tipo                   TEXT    NOT NULL DEFAULT 'F1',      -- F1 F2 R1..R5
    estado                 TEXT    NOT NULL DEFAULT 'borrador', -- borrador | emitida | anulada
    origen                 TEXT    NOT NULL DEFAULT 'manual',
    fecha_expedicion       TEXT,
    fecha_operacion        TEXT,
    fecha_vencimiento      TEXT,
    fecha_creacion         TEXT    NOT NULL DEFAULT (datetime('now','localtime')),
    cliente_id             INTEGER REFERENCES Clientes (id),
    cliente_nombre         TEXT,
    cliente_nif            TEXT,
    cliente_direccion      TEXT,
    cliente_cp             TEXT,
    cliente_poblacion      TEXT,
    cliente_provincia      TEXT,
    cliente_pais           TEXT,
    forma_pago             TEXT    NOT NULL DEFAULT 'efectivo',
    cuenta_cargo_id        INTEGER REFERENCES Cliente_Cuenta_Bancaria (id),
    factura_rectificada_id INTEGER REFERENCES Facturas (id),
    motivo_rectificacion   TEXT,
    base_imponible_cent    INTEGER NOT NULL DEFAULT 0,
    cuota_iva_cent         INTEGER NOT NULL DEFAULT 0,
    total_cent             INTEGER NOT NULL DEFAULT 0,
    huella                 TEXT,
    huella_anterior        TEXT,
    fecha_hora_registro    TEXT,
    estado_aeat            TEXT,
    notas                  TEXT,
    creado_por             INTEGER
);
CREATE UNIQUE INDEX UX_Facturas_NumeroCompleto ON Facturas (numero_completo);
CREATE INDEX IX_Facturas_Cliente ON Facturas (cliente_id);
CREATE INDEX IX_Facturas_Fecha ON Facturas (fecha_expedicion);
CREATE INDEX IX_Facturas_Rectificada ON Facturas (factura_rectificada_id);

CREATE TABLE Factura_Lineas (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    factura_id           INTEGER NOT NULL REFERENCES Facturas (id) ON DELETE CASCADE,
    orden                INTEGER NOT NULL DEFAULT 1,
    tipo                 TEXT    NOT NULL DEFAULT 'libre', -- libre | cuota | matricula | producto | bono | servicio
    matricula_id         INTEGER REFERENCES Matriculas (id) ON DELETE SET NULL,
    actividad_id         INTEGER REFERENCES Actividades (id) ON DELETE SET NULL,
    producto_id          INTEGER REFERENCES Productos (id) ON DELETE SET NULL,
    bono_id              INTEGER REFERENCES Bonos (id) ON DELETE SET NULL,
    periodo_desde        TEXT,
    periodo_hasta        TEXT,
    concepto             TEXT    NOT NULL DEFAULT '',
    cantidad             REAL    NOT NULL DEFAULT 1,
    precio_unitario_cent INTEGER NOT NULL DEFAULT 0,
    descuento_pct        REAL    NOT NULL DEFAULT 0,
    tipo_iva             REAL    NOT NULL DEFAULT 0,
    causa_exencion       TEXT    NOT NULL DEFAULT '',
    base_cent            INTEGER NOT NULL DEFAULT 0,
    cuota_iva_cent       INTEGER NOT NULL DEFAULT 0,
    total_cent           INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IX_FacturaLineas_Factura ON Factura_Lineas (factura_id);
CREATE INDEX IX_FacturaLineas_Bono ON Factura_Lineas (bono_id);

CREATE TABLE Factura_Impuestos (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    factura_id     INTEGER NOT NULL REFERENCES Facturas (id) ON DELETE CASCADE,
    tipo_iva       REAL    NOT NULL DEFAULT 0,
    causa_exencion TEXT    NOT NULL DEFAULT '',
    base_cent      INTEGER NOT NULL DEFAULT 0,
    cuota_cent     INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IX_FacturaImpuestos_Factura ON Factura_Impuestos (factura_id);

-- Cuotas periódicas de una matrícula; factura_linea_id enlaza la línea que la cobra
-- (se vacía sola si la línea se borra al reescribir el borrador).
CREATE TABLE Cuotas (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    matricula_id     INTEGER NOT NULL REFERENCES Matriculas (id),
    cliente_id       INTEGER NOT NULL REFERENCES Clientes (id),
    actividad_id     INTEGER NOT NULL REFERENCES Actividades (id),
    periodo_desde    TEXT    NOT NULL,
    periodo_hasta    TEXT    NOT NULL,
    concepto         TEXT,
    precio_cent      INTEGER NOT NULL DEFAULT 0,
    descuento_pct    REAL    NOT NULL DEFAULT 0,
    tipo_iva         REAL    NOT NULL DEFAULT 0,
    estado           TEXT    NOT NULL DEFAULT 'pendiente', -- pendiente | facturada | anulada
    factura_linea_id INTEGER REFERENCES Factura_Lineas (id) ON DELETE SET NULL,
    UNIQUE (matricula_id, periodo_desde)
);
CREATE INDEX IX_Cuotas_Cliente ON Cuotas (cliente_id, periodo_desde);
CREATE INDEX IX_Cuotas_Linea ON Cuotas (factura_linea_id);

-- Cobros y devoluciones (importe siempre positivo; el tipo da el signo).
CREATE TABLE Pagos (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    factura_id         INTEGER NOT NULL REFERENCES Facturas (id),
    tipo               TEXT    NOT NULL DEFAULT 'cobro', -- cobro | devolucion
    fecha              TEXT    NOT NULL,
    importe_cent       INTEGER NOT NULL,
    metodo             TEXT    NOT NULL DEFAULT 'efectivo',
    referencia         TEXT,
    remesa_id          INTEGER,
    conciliado         INTEGER NOT NULL DEFAULT 0,
    conciliacion_fecha TEXT,
    usuario_id         INTEGER,
    notas              TEXT
);
CREATE INDEX IX_Pagos_Factura ON Pagos (factura_id);
CREATE INDEX IX_Pagos_Fecha ON Pagos (fecha);

CREATE TABLE Facturas_Envios (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    factura_id   INTEGER NOT NULL REFERENCES Facturas (id),
    fecha_hora   TEXT    NOT NULL,
    destinatario TEXT,
    asunto       TEXT,
    resultado    TEXT,                            -- ok | error
    error        TEXT,
    usuario_id   INTEGER
);
CREATE INDEX IX_FacturasEnvios_Factura ON Facturas_Envios (factura_id);

CREATE TABLE Gastos (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    fecha          TEXT    NOT NULL,
    proveedor      TEXT,
    proveedor_nif  TEXT,
    numero_factura TEXT,
    concepto       TEXT,
    categoria      TEXT,
    base_cent      INTEGER NOT NULL DEFAULT 0,
    tipo_iva       REAL    NOT NULL DEFAULT 0,
    cuota_iva_cent INTEGER NOT NULL DEFAULT 0,
    total_cent     INTEGER NOT NULL DEFAULT 0,
    pagado         INTEGER NOT NULL DEFAULT 0,
    notas          TEXT
);
CREATE INDEX IX_Gastos_Fecha ON Gastos (fecha);

-- ============================================================ VERI*FACTU

CREATE TABLE Verifactu_Envios (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    fecha         TEXT    NOT NULL,
    entorno       TEXT,
    registros     INTEGER NOT NULL DEFAULT 0,
    resultado     TEXT,
    csv           TEXT,
    tiempo_espera INTEGER,
    correctos     INTEGER NOT NULL DEFAULT 0,
    con_errores   INTEGER NOT NULL DEFAULT 0,
    rechazados    INTEGER NOT NULL DEFAULT 0,
    mensaje       TEXT
);

-- Registros de facturación encadenados por huella (alta / anulación) de cada emisor.
CREATE TABLE Registros_Facturacion (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    factura_id          INTEGER NOT NULL REFERENCES Facturas (id),
    tipo                TEXT    NOT NULL,         -- alta | anulacion
    nif_emisor          TEXT    NOT NULL,
    num_serie           TEXT,
    fecha_expedicion    TEXT,
    tipo_factura        TEXT,
    cuota_total         TEXT,
    importe_total       TEXT,
    huella_anterior     TEXT,
    huella              TEXT    NOT NULL,
    fecha_hora_huso     TEXT    NOT NULL,
    cadena              TEXT,
    subsanacion         TEXT,
    rechazo_previo      TEXT,
    sin_registro_previo TEXT,
    dest_nombre         TEXT,
    dest_nif            TEXT,
    sustituye_a         INTEGER REFERENCES Registros_Facturacion (id),
    firma_estado        TEXT,
    xml_firmado         TEXT,
    firma_fecha         TEXT,
    firma_certificado   TEXT,
    estado_envio        TEXT    NOT NULL DEFAULT 'pendiente',
    respuesta           TEXT,
    codigo_error        TEXT,
    descripcion_error   TEXT,
    csv                 TEXT,
    fecha_envio         TEXT,
    entorno             TEXT,
    envio_id            INTEGER REFERENCES Verifactu_Envios (id),
    intentos            INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IX_Registros_Emisor ON Registros_Facturacion (nif_emisor, id);
CREATE INDEX IX_Registros_Factura ON Registros_Facturacion (factura_id);
CREATE INDEX IX_Registros_Sustituye ON Registros_Facturacion (sustituye_a);

CREATE TABLE Eventos_Sistema (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    nif_emisor           TEXT    NOT NULL,
    nombre_emisor        TEXT,
    tipo_evento          TEXT    NOT NULL,
    fecha_hora_huso      TEXT    NOT NULL,
    datos_propios        TEXT,
    otros_datos          TEXT,
    sistema_nif          TEXT,
    sistema_nombre_razon TEXT,
    sistema_nombre       TEXT,
    sistema_id           TEXT,
    sistema_version      TEXT,
    numero_instalacion   TEXT,
    huella_anterior      TEXT,
    tipo_evento_anterior TEXT,
    fecha_hora_anterior  TEXT,
    huella               TEXT    NOT NULL,
    cadena               TEXT,
    firma_estado         TEXT,
    xml_firmado          TEXT,
    firma_fecha          TEXT,
    firma_certificado    TEXT
);
CREATE INDEX IX_Eventos_Emisor ON Eventos_Sistema (nif_emisor, id);

-- Estado del ciclo de envío (una sola fila, id = 1).
CREATE TABLE Verifactu_Control (
    id                INTEGER PRIMARY KEY CHECK (id = 1),
    proximo_envio     TEXT,
    fallos_seguidos   INTEGER NOT NULL DEFAULT 0,
    proximo_reintento TEXT,
    tamano_lote       INTEGER NOT NULL DEFAULT 1000,
    ultimo_error      TEXT
);

-- ============================================================ comunicaciones y RGPD

CREATE TABLE Comunicaciones (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id INTEGER REFERENCES Clientes (id),
    fecha_hora TEXT    NOT NULL,
    canal      TEXT    NOT NULL,                  -- sms | email ...
    destino    TEXT,
    asunto     TEXT,
    mensaje    TEXT,
    plantilla  TEXT,
    comercial  INTEGER NOT NULL DEFAULT 0,
    resultado  TEXT,
    error      TEXT,
    usuario_id INTEGER,
    proveedor  TEXT,
    referencia TEXT,
    segmentos  INTEGER,
    coste      TEXT
);
CREATE INDEX IX_Comunicaciones_Cliente ON Comunicaciones (cliente_id, fecha_hora);

CREATE TABLE Consentimientos (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id     INTEGER NOT NULL REFERENCES Clientes (id),
    tipo           TEXT    NOT NULL,
    version        INTEGER,
    fecha          TEXT    NOT NULL,
    otorgado       INTEGER NOT NULL DEFAULT 0,
    medio          TEXT,
    firmante       TEXT,
    firmante_nif   TEXT,
    notas          TEXT,
    usuario_id     INTEGER,
    fecha_registro TEXT
);
CREATE INDEX IX_Consentimientos_Cliente ON Consentimientos (cliente_id, tipo, fecha);

CREATE TABLE Solicitudes_Derechos (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id      INTEGER REFERENCES Clientes (id),
    solicitante     TEXT,
    tipo            TEXT    NOT NULL,
    fecha_solicitud TEXT    NOT NULL,
    fecha_limite    TEXT    NOT NULL,
    prorrogada      INTEGER NOT NULL DEFAULT 0,
    medio           TEXT,
    detalle         TEXT,
    estado          TEXT    NOT NULL DEFAULT 'pendiente',
    fecha_respuesta TEXT,
    respuesta       TEXT,
    usuario_id      INTEGER,
    fecha_registro  TEXT
);
CREATE INDEX IX_Solicitudes_Cliente ON Solicitudes_Derechos (cliente_id);

-- Textos legales versionados (cláusulas, consentimientos...).
CREATE TABLE Rgpd_Textos (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    clave      TEXT    NOT NULL,
    version    INTEGER NOT NULL,
    texto      TEXT,
    fecha_hora TEXT    NOT NULL,
    usuario_id INTEGER,
    UNIQUE (clave, version)
);

CREATE TABLE Rgpd_Ajustes (
    clave TEXT PRIMARY KEY,
    valor TEXT
);

-- ============================================================ Moodle

CREATE TABLE Moodle_Matriculas (
    cliente_id        INTEGER NOT NULL REFERENCES Clientes (id),
    moodle_curso_id   INTEGER NOT NULL,
    moodle_usuario_id INTEGER NOT NULL DEFAULT 0,
    estado            TEXT,                       -- activa | suspendida
    fecha_hora        TEXT,
    PRIMARY KEY (cliente_id, moodle_curso_id)
);

CREATE TABLE Moodle_Profesores (
    profesor_id       INTEGER NOT NULL REFERENCES Profesores (id),
    moodle_curso_id   INTEGER NOT NULL,
    moodle_usuario_id INTEGER NOT NULL DEFAULT 0,
    rol_id            INTEGER NOT NULL DEFAULT 0,
    matriculado       INTEGER NOT NULL DEFAULT 0,
    rol_propio        INTEGER NOT NULL DEFAULT 0,
    fecha_hora        TEXT,
    PRIMARY KEY (profesor_id, moodle_curso_id)
);

CREATE TABLE Moodle_Log (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    fecha_hora        TEXT    NOT NULL,
    accion            TEXT    NOT NULL,
    cliente_id        INTEGER,
    profesor_id       INTEGER,
    moodle_usuario_id INTEGER,
    moodle_curso_id   INTEGER,
    detalle           TEXT,
    resultado         TEXT,                       -- ok | error
    error             TEXT,
    usuario_id        INTEGER
);
CREATE INDEX IX_MoodleLog_Cliente ON Moodle_Log (cliente_id);
CREATE INDEX IX_MoodleLog_Profesor ON Moodle_Log (profesor_id);

-- ============================================================ centro

-- Logotipo del centro (una sola fila, id = 1).
CREATE TABLE Centro_Logotipo (
    id          INTEGER PRIMARY KEY CHECK (id = 1),
    imagen      BLOB    NOT NULL,
    ancho       INTEGER,
    alto        INTEGER,
    actualizado TEXT
);

-- ============================================================ vistas

-- Estado de cobro de cada factura. cobrado_cent = cobros - devoluciones; pendiente_cent solo
-- cuenta en las emitidas (negativo en rectificativas sin devolver). estado_cobro:
-- borrador / anulada según la factura; cobrada si no queda nada pendiente; vencida si queda
-- algo y el vencimiento ya pasó; parcial si hay algo cobrado; si no, pendiente.
CREATE VIEW v_facturas_estado AS
SELECT x.*,
       CASE WHEN x.estado = 'emitida' THEN x.total_cent - x.cobrado_cent ELSE 0 END AS pendiente_cent,
       CASE
           WHEN x.estado = 'borrador' THEN 'borrador'
           WHEN x.estado = 'anulada'  THEN 'anulada'
           WHEN (x.total_cent >= 0 AND x.total_cent - x.cobrado_cent <= 0)
             OR (x.total_cent <  0 AND x.total_cent - x.cobrado_cent >= 0) THEN 'cobrada'
           WHEN x.fecha_vencimiento IS NOT NULL AND x.fecha_vencimiento < date('now','localtime') THEN 'vencida'
           WHEN x.cobrado_cent <> 0 THEN 'parcial'
           ELSE 'pendiente'
       END AS estado_cobro
FROM (SELECT f.*,
             COALESCE((SELECT SUM(CASE p.tipo WHEN 'cobro' THEN p.importe_cent ELSE -p.importe_cent END)
                         FROM Pagos p WHERE p.factura_id = f.id), 0) AS cobrado_cent
        FROM Facturas f) x;

-- Bonos con sus sesiones consumidas (sin contar las anuladas) y la factura de su venta: la de
-- la línea con su bono_id que no es rectificativa (emitida antes que borrador y que anulada).
-- rectificado = 1 si una rectificativa emitida abona su línea.
CREATE VIEW v_bonos AS
SELECT b.*,
       (SELECT COUNT(*) FROM Bono_Consumos k WHERE k.bono_id = b.id AND k.anulado = 0) AS consumidas,
       fv.id              AS factura_id,
       fv.estado          AS factura_estado,
       fv.numero_completo AS factura_numero,
       CASE WHEN EXISTS (SELECT 1 FROM Factura_Lineas rl JOIN Facturas r ON r.id = rl.factura_id
                          WHERE rl.bono_id = b.id AND r.factura_rectificada_id IS NOT NULL AND r.estado = 'emitida')
            THEN 1 ELSE 0 END AS rectificado
FROM Bonos b
LEFT JOIN Facturas fv ON fv.id = (
        SELECT f.id FROM Factura_Lineas l JOIN Facturas f ON f.id = l.factura_id
         WHERE l.bono_id = b.id AND f.factura_rectificada_id IS NULL
         ORDER BY CASE f.estado WHEN 'emitida' THEN 0 WHEN 'borrador' THEN 1 ELSE 2 END, f.id DESC
         LIMIT 1);
