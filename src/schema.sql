-- Tables of the NFS-e automation (PostgreSQL). Municipio, CNAE and SubitemListaServico are
-- reference tables the user fills.
CREATE TABLE Lote (
    NumeroLote integer NOT NULL,
    Empresa varchar NOT NULL,
    ModoComunicacao integer NOT NULL,
    CodigoSituacao integer NOT NULL,
    ErrosValidacaoXML text,
    XmlRetorno text,
    Protocolo varchar,
    XmlLote text,
    ErroEnvio boolean NOT NULL DEFAULT false,
    PRIMARY KEY (NumeroLote, Empresa)
);

CREATE TABLE RPS (
    Id serial PRIMARY KEY,
    NumeroRPS varchar NOT NULL,
    SerieRPS varchar NOT NULL,
    Empresa varchar NOT NULL,
    NumeroLote integer NOT NULL,
    ErrosValidacaoXML text,
    CodigoSituacao integer NOT NULL,
    XmlRPS text,
    UNIQUE (NumeroRPS, SerieRPS, Empresa, NumeroLote)
);

CREATE TABLE NFSe (
    NumeroNFSe varchar NOT NULL,
    Empresa varchar NOT NULL,
    IdRPS integer NOT NULL,
    XmlNFSe text,
    CodigoSituacao integer NOT NULL,
    SubstituidaPor varchar,
    XmlCancelamento text,
    XmlCancelamentoRetorno text,
    ErroCancelamento text,
    PRIMARY KEY (NumeroNFSe, Empresa)
);

CREATE TABLE Log (
    Id serial PRIMARY KEY,
    DataHora timestamp NOT NULL DEFAULT now(),
    Empresa varchar,
    Mensagem text
);

CREATE TABLE Municipio (
    CodigoMunicipio varchar PRIMARY KEY,
    NomeMunicipio varchar
);

CREATE TABLE CNAE (
    Codigo varchar PRIMARY KEY,
    Descricao text
);

CREATE TABLE SubitemListaServico (
    SubitemListaServico varchar PRIMARY KEY,
    Descricao text
);
