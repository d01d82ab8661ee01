CREATE TABLE item (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
INSERT INTO item (id, name) VALUES (1, 'apple'), (2, 'banana');
