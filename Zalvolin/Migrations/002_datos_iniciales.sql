-- Datos con los que arranca una base de datos nueva.

-- Primer usuario: admin / admin en claro. UsuariosRepository.HashearPasswordsEnClaro lo pasa a
-- hash al arrancar y, al coincidir con el nombre, deja obligado el cambio de contraseña;
-- EsPrimerAcceso lo reconoce mientras sea el único usuario.
INSERT INTO Usuarios (username, password, rol, activo, debe_cambiar_password)
VALUES ('admin', 'admin', 'Admin', 1, 1);

-- Series base (SeriesService.CodigosBase): FA para facturas, FS para simplificadas y R para
-- rectificativas. LEG recoge, sin numerar desde aquí, las facturas importadas del VB6.
INSERT INTO Series (codigo, descripcion, tipo, formato, activa) VALUES
    ('FA',  'Facturas',                                 'ordinaria',     '{serie}{ejercicio}-{numero:00000}', 1),
    ('FS',  'Facturas simplificadas',                   'simplificada',  '{serie}{ejercicio}-{numero:00000}', 1),
    ('R',   'Facturas rectificativas',                  'rectificativa', '{serie}{ejercicio}-{numero:00000}', 1),
    ('LEG', 'Sin serie (importadas del programa anterior)', 'historico', '{serie}{ejercicio}-{numero:00000}', 0);
