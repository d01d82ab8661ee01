INSERT INTO item (id, name) VALUES ((SELECT IFNULL(MAX(id), 0) + 1 FROM item), @name);
SELECT last_insert_rowid() AS id;
