CREATE TABLE _schema_version (
    id serial CONSTRAINT pk__schema_version PRIMARY KEY,
    version integer NOT NULL,
    script_name varchar(256),
    applied_at timestamp without time zone DEFAULT now()
);

CREATE TABLE credential (
    credentialid serial CONSTRAINT pk_credential PRIMARY KEY,
    datacentercode varchar(16),
    refreshtoken text,
    accesstoken text,
    tokenexpiresat timestamp without time zone,
    userid integer,
    username varchar(256),
    personid bigint,
    mailnodeid integer,
    encryptedsecret text,
    createdat timestamp without time zone DEFAULT now(),
    updatedat timestamp without time zone DEFAULT now()
);
