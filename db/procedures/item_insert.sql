INSERT INTO item (id, name) VALUES (@id, @name);
