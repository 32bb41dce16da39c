-- Stand-in for SQL Server: the sample database behind stubs/SqlServer, matching the rows of
-- src/DictionarySrc/DiccionarioDatos.csv. Loaded anew by start.sh.
DROP VIEW IF EXISTS v_expedientes;
DROP TABLE IF EXISTS impuestos, conceptos, documentos, certificados;
DROP PROCEDURE IF EXISTS actualizar_total, buscar_conceptos;

CREATE TABLE documentos (
    guiddocument uuid PRIMARY KEY,
    folio varchar(20) NOT NULL,
    fecha timestamp NOT NULL,
    total numeric(12, 2) NOT NULL,
    descuento numeric(12, 2),
    observaciones text,
    uuid varchar(36)
);

CREATE TABLE conceptos (
    idconcepto int PRIMARY KEY,
    guiddocument uuid NOT NULL REFERENCES documentos (guiddocument),
    descripcion varchar(100) NOT NULL,
    cantidad int NOT NULL,
    importe numeric(12, 2) NOT NULL
);

CREATE TABLE impuestos (
    idimpuesto int PRIMARY KEY,
    idconcepto int NOT NULL REFERENCES conceptos (idconcepto),
    tipo varchar(10) NOT NULL,
    tasa numeric(6, 4) NOT NULL
);

CREATE TABLE certificados (
    numerocertificado varchar(20) PRIMARY KEY,
    vigencia date NOT NULL
);

INSERT INTO documentos VALUES
    ('11111111-1111-1111-1111-111111111111', 'A-001', '2024-03-01 10:00', 1160.00, NULL, 'Pago en una exhibicion', '6F1C2D3E-0001-4A5B-8C9D-000000000001'),
    ('22222222-2222-2222-2222-222222222222', 'A-002', '2024-03-31 18:30', 580.00, 50.00, 'Cliente nuevo', '6F1C2D3E-0002-4A5B-8C9D-000000000002'),
    ('33333333-3333-3333-3333-333333333333', 'B-001', '2024-04-02 09:00', 2320.00, NULL, NULL, NULL);

INSERT INTO conceptos VALUES
    (1, '11111111-1111-1111-1111-111111111111', 'Servicio de consultoria', 1, 1000.00),
    (2, '22222222-2222-2222-2222-222222222222', 'Licencia anual', 1, 500.00),
    (3, '33333333-3333-3333-3333-333333333333', 'Servicio de soporte', 2, 1000.00);

INSERT INTO impuestos VALUES
    (1, 1, 'IVA', 0.16),
    (2, 2, 'IVA', 0.16),
    (3, 3, 'ISR', 0.10);

INSERT INTO certificados VALUES ('C-100', '2025-12-31'), ('C-200', '2026-06-30');

CREATE VIEW v_expedientes AS
SELECT 'EXP-' || d.folio AS clave, d.folio, d.total FROM documentos d;

-- Changes rows: the total of the document with the given folio.
CREATE PROCEDURE actualizar_total(p_folio varchar, p_total numeric)
LANGUAGE sql AS $$
    UPDATE documentos SET total = p_total WHERE folio = p_folio;
$$;

-- Returns rows and an output value: the concepts of the documents whose folio matches the
-- pattern, and how many there are.
CREATE PROCEDURE buscar_conceptos(p_folio varchar, INOUT p_numero int DEFAULT NULL, INOUT resultado refcursor DEFAULT NULL)
LANGUAGE plpgsql AS $$
BEGIN
    SELECT count(*) INTO p_numero FROM conceptos c JOIN documentos d ON d.guiddocument = c.guiddocument
    WHERE d.folio LIKE p_folio;
    OPEN resultado FOR SELECT c.idconcepto, c.descripcion, c.cantidad, c.importe, d.fecha
    FROM conceptos c JOIN documentos d ON d.guiddocument = c.guiddocument
    WHERE d.folio LIKE p_folio ORDER BY c.idconcepto;
END
$$;
