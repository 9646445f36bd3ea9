/*
 * Declares records for material files, attachment grants and attachment output, and a schema
 * migration that creates five material tables. Each table gets BEFORE UPDATE and BEFORE DELETE
 * triggers that raise ABORT, so rows can only be inserted and changes must be stored as new rows.
 */
namespace TradeAssistant.Core;

public sealed record MaterialFile(string Extension, string RelativePath, string Sha256);

public sealed record MaterialAttachmentGrant(
    string AttachmentId,
    MaterialAudience Audience,
    string Sha256,
    string Reason,
    string Actor,
    string Utc);

/// <summary>
/// Bytes holds the attachment content and Name the name it is output under.
/// </summary>
public sealed record MaterialAttachmentOutput(string Name, byte[] Bytes);

public static class MaterialMigration
{
    /// <summary>
    /// Because updates abort, a changed material is stored as a new row with a higher version.
    /// UNIQUE(family_id,version) rejects a second row for the same family and version.
    /// material_events keeps at most one event of each kind per material. material_languages keys
    /// history by (entity,contact,version). material_attachments allows one row per attachment and
    /// audience pair.
    /// </summary>
    public static readonly Migration Schema = new(21,
        """
        CREATE TABLE material_policies(version TEXT PRIMARY KEY,data_json TEXT NOT NULL);
        CREATE TABLE business_materials(id TEXT PRIMARY KEY,family_id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT REFERENCES orders(id),product_id TEXT REFERENCES master_records(id),data_json TEXT NOT NULL,UNIQUE(family_id,version));
        CREATE INDEX material_order ON business_materials(order_id);
        CREATE TABLE material_events(id TEXT PRIMARY KEY,material_id TEXT NOT NULL REFERENCES business_materials(id),kind TEXT NOT NULL,data_json TEXT NOT NULL,UNIQUE(material_id,kind));
        CREATE TABLE material_languages(entity TEXT NOT NULL,contact TEXT NOT NULL,version INTEGER NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(entity,contact,version));
        CREATE TABLE material_attachments(id TEXT NOT NULL,audience TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(id,audience));
        CREATE TRIGGER material_policy_update BEFORE UPDATE ON material_policies BEGIN SELECT RAISE(ABORT,'资料策略不可覆盖'); END;
        CREATE TRIGGER material_policy_delete BEFORE DELETE ON material_policies BEGIN SELECT RAISE(ABORT,'资料策略不可删除'); END;
        CREATE TRIGGER material_update BEFORE UPDATE ON business_materials BEGIN SELECT RAISE(ABORT,'资料快照不可覆盖'); END;
        CREATE TRIGGER material_delete BEFORE DELETE ON business_materials BEGIN SELECT RAISE(ABORT,'资料快照不可删除'); END;
        CREATE TRIGGER material_event_update BEFORE UPDATE ON material_events BEGIN SELECT RAISE(ABORT,'资料事件不可覆盖'); END;
        CREATE TRIGGER material_event_delete BEFORE DELETE ON material_events BEGIN SELECT RAISE(ABORT,'资料事件不可删除'); END;
        CREATE TRIGGER material_language_update BEFORE UPDATE ON material_languages BEGIN SELECT RAISE(ABORT,'语言偏好历史不可覆盖'); END;
        CREATE TRIGGER material_language_delete BEFORE DELETE ON material_languages BEGIN SELECT RAISE(ABORT,'语言偏好历史不可删除'); END;
        CREATE TRIGGER material_attachment_update BEFORE UPDATE ON material_attachments BEGIN SELECT RAISE(ABORT,'附件授权不可覆盖'); END;
        CREATE TRIGGER material_attachment_delete BEFORE DELETE ON material_attachments BEGIN SELECT RAISE(ABORT,'附件授权不可删除'); END;
        """);
}
