SELECT id, name FROM item WHERE name LIKE @name ORDER BY id;
