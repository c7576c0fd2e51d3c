-- Remesas de adeudos SEPA (pain.008) y sus recibos. Los cobros y devoluciones de cada recibo se
-- anotan en Pagos con su remesa_id (columna que ya existe desde 001).

-- estado: generada (XML entregado al banco) | cobrada (el banco la ha cargado).
CREATE TABLE Remesas (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo         TEXT    NOT NULL UNIQUE,            -- también es el MsgId del XML
    fecha_creacion TEXT    NOT NULL,
    fecha_cargo    TEXT    NOT NULL,
    importe_cent   INTEGER NOT NULL DEFAULT 0,
    num_recibos    INTEGER NOT NULL DEFAULT 0,
    estado         TEXT    NOT NULL DEFAULT 'generada',
    acreedor_id    TEXT,
    xml_path       TEXT,
    fecha_cobro    TEXT,
    usuario_id     INTEGER
);

-- Un recibo por factura, con la cuenta y el mandato con que se cargó.
-- secuencia: FRST | RCUR. estado: pendiente (en el banco) | cobrada | devuelta.
CREATE TABLE Remesa_Recibos (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    remesa_id          INTEGER NOT NULL REFERENCES Remesas (id),
    factura_id         INTEGER NOT NULL REFERENCES Facturas (id),
    cuenta_id          INTEGER REFERENCES Cliente_Cuenta_Bancaria (id),
    deudor             TEXT,
    iban               TEXT    NOT NULL,
    bic                TEXT,
    mandato_referencia TEXT    NOT NULL,
    mandato_fecha      TEXT    NOT NULL,
    secuencia          TEXT    NOT NULL DEFAULT 'RCUR',
    importe_cent       INTEGER NOT NULL,
    referencia         TEXT    NOT NULL,                -- EndToEndId del adeudo
    estado             TEXT    NOT NULL DEFAULT 'pendiente',
    fecha_devolucion   TEXT,
    motivo_devolucion  TEXT
);
CREATE INDEX IX_RemesaRecibos_Remesa ON Remesa_Recibos (remesa_id);
CREATE INDEX IX_RemesaRecibos_Factura ON Remesa_Recibos (factura_id);
CREATE INDEX IX_RemesaRecibos_Mandato ON Remesa_Recibos (mandato_referencia);
CREATE INDEX IX_Pagos_Remesa ON Pagos (remesa_id);
